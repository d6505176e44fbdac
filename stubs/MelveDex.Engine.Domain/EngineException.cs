// Replacement for the checkout engine's contract library: the base of the engine's exceptions.
using System;

namespace MelveDex.Engine.Domain
{
    public class EngineException : Exception
    {
        public EngineException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
