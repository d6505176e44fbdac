// Replacement for the checkout engine's contract library: a receipt as lines of text, laid out
// to the width the plug-in is set to.
using System;
using System.Collections.Generic;

namespace MelveDex.Engine.Domain.EFT
{
    public class Receipt
    {
        public enum ReceiptType
        {
            Customer,
            Merchant
        }

        public Receipt(ReceiptType type)
        {
            Type = type;
        }

        public ReceiptType Type { get; }
        public List<string> Lines { get; } = new List<string>();
    }

    public static class ReceiptService
    {
        /// <summary>
        /// Puts the name at the left and the value at the right of one line of width characters,
        /// cutting the name (then the value) where both don't fit, and adds the line to the
        /// receipt and to msg.
        /// </summary>
        public static Receipt AlignLineAndCreateLine(string name, string value, int width, Receipt receipt, ref string msg)
        {
            if (value.Length > width)
                value = value.Substring(0, width);
            int room = value.Length == 0 ? width : Math.Max(0, width - value.Length - 1);
            if (name.Length > room)
                name = name.Substring(0, room);
            string line = name.PadRight(width - value.Length) + value;
            receipt.Lines.Add(line);
            msg += line + "\n";
            return receipt;
        }
    }
}
