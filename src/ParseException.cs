using System;
 
namespace EldaTix.Core.Expression
{
    /// <summary>
    /// Encapsulates any errors that occur when parsing an expression.
    /// </summary>
    public class ParseException : Exception
    {
        /// <summary>
        /// Gets the expression being parsed.
        /// </summary>
        public string Expression
        {
            get;
 
            internal set;
        }
 
        /// <summary>
        /// Gets the location the exception occured, in characters, from zero.
        /// </summary>
        public int Location
        {
            get;
 
            internal set;
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="ParseException"/> class.
        /// </summary>
        public ParseException()
        {
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="ParseException"/> class.
        /// </summary>
        /// <param name="message">Message to prepend to the text of the exception.</param>
        public ParseException(string message)
            : base(message)
        {
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="ParseException"/> class.
        /// </summary>
        /// <param name="message">Message to prepend to the exception message.</param>
        /// <param name="inner">The <see cref="Exception"/> that caused this exception.</param>
        public ParseException(string message, Exception inner)
            : base(message, inner)
        {
        }
 
        /// <summary>
        /// Gets a string representation of the expression with a marker showing where parsing went wrong.
        /// </summary>
        /// <returns>A troubleshooting string representation of the expression.</returns>
        public override string ToString()
        {
            // With no expression there is nothing to mark, so an empty string is returned and the
            // message and stack trace are not shown either.
            if (string.IsNullOrEmpty(this.Expression))
            {
                return string.Empty;
            }
 
            // Location is clamped to the expression length, so a position past the end puts the
            // marker last. For "1+*2", Location 2 gives "1+●*2", 0 gives "●1+*2" and 9 gives
            // "1+*2●".
            return
                (this.Location > 0 ? this.Expression.Substring(0, Math.Min(this.Location, this.Expression.Length)) : string.Empty) +
                "●" +
                (this.Location < this.Expression.Length ? this.Expression.Substring(this.Location) : string.Empty);
        }
    }
}
