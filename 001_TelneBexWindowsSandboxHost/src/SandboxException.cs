using System;

namespace TelneBex.WindowsSandboxHost;

sealed class SandboxException : Exception
{
    /// <summary>
    /// Keeps the caller's code apart from the message; both are fixed at construction.
    /// </summary>
    public SandboxException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
