/*
 * Exception passing its message to the base and storing the line number.
 */
using System;

namespace basick {
    public class BasickException : Exception {
        public int Line { get; private set; }

        public BasickException(int line, string message) : base(message) {
            Line = line;
        }
    }
}
