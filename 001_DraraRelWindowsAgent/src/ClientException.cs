/*
 * Client-side error exception whose three constructors pass an optional message and inner
 * exception to Exception.
 */
using System;

namespace DraraRel.WindowsAgent {
    [Serializable]
    class ClientException : Exception {
        public ClientException() : base() {
        }

        public ClientException(string message) : base(message) {
        }

        public ClientException(string message, Exception inner) : base(message, inner) {
        }
    }
}
