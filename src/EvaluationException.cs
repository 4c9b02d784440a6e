using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
 
namespace EldaTix.Core.Expression
{
    /// <summary>
    /// Represents errors that occur during expression evaluation.
    /// </summary>
    public class EvaluationException : Exception
    {
        /// <summary>
        /// Gets the name of the parsed operation associated with the exception.
        /// </summary>
        public string Operation
        {
            // Stays null when a public constructor is used. Only the internal constructor sets it
            // and Stack.
            get;
            private set;
        }
 
        /// <summary>
        /// Gets a list of operands that the exception occured for.
        /// </summary>
        public IList<string> Stack
        {
            get;
            private set;
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluationException"/> class.
        /// </summary>
        public EvaluationException()
        {
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluationException"/> class.
        /// </summary>
        /// <param name="message">Message prepended to the text of the exception.</param>
        public EvaluationException(string message)
            : base(message)
        {
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluationException"/> class.
        /// </summary>
        /// <param name="message">Message prepended to the text of the exception.</param>
        /// <param name="inner">The <see cref="Exception"/> that is the cause of this exception.</param>
        public EvaluationException(string message, Exception inner)
            : base(message, inner)
        {
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluationException"/> class.
        /// </summary>
        /// <param name="message">Message prepended to the text of the exception.</param>
        /// <param name="culture">The culture used to format the operands taken from the stack.</param>
        /// <param name="operation">The <see cref="Operation"/> being performed when the exception occured.</param>
        /// <param name="stack">The stack of operands involved in the <see cref="Operation"/>.</param>
        /// <param name="inner">The <see cref="Exception"/> that is the cause of this exception.</param>
        internal EvaluationException(
            string message,
            CultureInfo culture,
            Operation operation,
            Stack stack,
            Exception inner)
            : base(message, inner)
        {
            this.Operation = operation.Name;
            this.Stack = new List<string>();
            // Pops at most ten operands, top first, so Stack lists the most recent operand first.
            // The pops also remove those operands from the caller's stack, which is shorter
            // afterwards.
            for (int operand = 0; operand < 10; operand++)
            {
                // Once the stack is empty the remaining iterations add nothing, so fewer than ten
                // operands are kept without error.
                if (stack.Count > 0)
                {
                    // The culture decides how numbers and dates read in the text, and a null
                    // operand becomes an empty string.
                    this.Stack.Add(string.Format(culture, "{0}", stack.Pop()));
                }
            }
        }
    }
}
