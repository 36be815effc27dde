/*
 * An IOException subtype carrying a message, caught by any IOException handler.
 */
using System.IO;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote
{
    internal sealed class AdminServiceException : IOException
    {
        public AdminServiceException(string message) : base(message) { }
    }
}
