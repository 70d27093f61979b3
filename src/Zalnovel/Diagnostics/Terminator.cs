using System;

namespace Zalnovel.Diagnostics
{
    /// <summary>
    /// The error sink that ends the run: every error it takes is thrown.
    /// </summary>
    public class Terminator
    {
        public static Terminator Instance { get; } = new Terminator();

        public void Error(string message)
        {
            throw new Exception(message);
        }
    }
}
