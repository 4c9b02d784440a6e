/*
 * Wraps the base Arithmetic parser so that any run of letters, digits, %, _ or $ containing one of
 * %, _ or $ is put in square brackets before the base Set parses it, while Get returns the
 * caller's text unchanged. GetArgs first rejects listed punctuation, then parses with a throwaway
 * parser whose OnCheck callback collects names. It returns false with a message on a bad
 * character, a parse exception, a non-empty Unused or when no name was collected. Evaluate fills a
 * variable dictionary from parallel name and value arrays, connects it to a fresh parser, sets the
 * expression and evaluates it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace EldaTix.Core.Expression
{
    public class PimsNLEArithmetic : Arithmetic
    {
        /// <summary>
        /// Keeps the unbracketed input so Get returns what the caller passed, not the rewritten
        /// text.
        /// </summary>
        private string _rawexpression;

        public new void Set(string expression)
        {
            Set(CultureInfo.InvariantCulture, expression);
        }

        public new void Set(CultureInfo culture, string expression)
        {
            _rawexpression = expression;

            //bracketalize (improve) variables.
            string re = "[A-Za-z0-9%_\\$]+";
            // Copying from expression resumes here; text between bracketed runs is copied
            // unchanged.
            int lastindex = 0;
            var ret = new StringBuilder(expression.Length + 10);
            foreach (Match m in Regex.Matches(expression, re))
            {
                // Only runs holding %, _ or $ are bracketed: in "a_b*2+x" the runs are "a_b", "2"
                // and "x", and only "a_b" is wrapped, giving "[a_b]*2+x".
                if (Regex.Match(m.Value, "[%_\\$]", RegexOptions.CultureInvariant).Success)
                {
                    ret.Append(expression.Substring(lastindex, m.Index - lastindex)).Append('[').Append(m.Value).Append(']');
                    lastindex = m.Index + m.Value.Length;
                }
            }
            // Appends the tail after the last bracketed run; with no bracketed run lastindex is 0
            // and the whole expression is copied.
            if (lastindex < expression.Length) ret.Append(expression.Substring(lastindex));
            expression = ret.ToString();

            base.Set(culture, expression);
        }

        public new string Get()
        {
            return _rawexpression;
        }

        /// <summary>
        /// Each run of adjacent listed characters becomes one entry, e.g. "a#&amp;b" reports
        /// "#&amp;". Square brackets are in the list, so GetArgs input cannot carry brackets of its
        /// own.
        /// </summary>
        private static bool CheckInvalidCharacters(string expression, out string[] invalidCharacters)
        {
            var invalidChars = new List<string>();
            string regex = "[~`@#&=\\{\\}\\[\\]\\|\\:;'\"<>,\\?]+";
            foreach (Match m1 in Regex.Matches(expression, regex))
            {
                invalidChars.Add(m1.Value);
            }
            invalidCharacters = invalidChars.ToArray();
            return !invalidCharacters.Any();
        }

        public static bool GetArgs(string expression, out string[] args, out string errormsg)
        {
            errormsg = null;
            var rhsVariables = new List<string>();
            var varParser = new PimsNLEArithmetic();

            // Accepts a name only when it comes with zero parameters and records it once, so the
            // list keeps first-seen order without duplicates.
            varParser.OnCheck = (ArithCheckArgs _args) =>
            {
                var result = new ArithCheckResult() { IsOk = _args.ParameterCount == 0 };
                if (result.IsOk && !rhsVariables.Contains(_args.Name))
                    rhsVariables.Add(_args.Name);
                return result;
            };
            string[] invalidCharacters;
            // This check runs before Set, so such input returns false with an empty args array
            // without being parsed.
            if (!CheckInvalidCharacters(expression, out invalidCharacters))
            {
                args = new string[0];
                errormsg = "Invalid character(s) found: " + string.Join(" , ", invalidCharacters);
                return false;
            }
            try
            {
                varParser.Set(expression);
            }
            catch (Exception ex)
            {
                // A ParseException gives its message plus the inner message after a space when one
                // exists; any other exception gives a generic message.
                if (ex is ParseException)
                    errormsg = ex.Message + (ex.InnerException == null ? "" : " " + ex.InnerException.Message);
                else
                    errormsg = "Invalid expression";
                args = new string[0];
                return false;
            }

            args = rhsVariables.ToArray();

            // A successful Set still fails here when Unused is non-empty, though args already
            // holds the names collected.
            if (!string.IsNullOrEmpty(varParser.Unused))
            {
                errormsg = "Invalid expression: " + varParser.Unused;
                return false;
            }
            else if (!args.Any())
            {
                // An expression made only of constants is rejected.
                errormsg = "At least one variable must be specified within a formula.";
                return false;
            }
            else
                return true;
        }

        public static double Evaluate(string expression, string[] argNames, double[] argValues)
        {
            if (argNames == null) throw new ArgumentNullException("argNames");
            if (argValues == null) throw new ArgumentNullException("argValues");
            // Names and values are paired by index.
            if (argNames.Length != argValues.Length) throw new ArgumentOutOfRangeException("argValues", "Argument names and values must have same number of elements.");

            ArithmeticVariableDictionary dict = new ArithmeticVariableDictionary();

            for (int i = 0; i < argNames.Length; i++)
            {
                dict.Add(argNames[i], argValues[i]);
            }

            PimsNLEArithmetic v = new PimsNLEArithmetic();
            // Each call uses a fresh parser in the order connect, Set, evaluate.
            dict.Connect(v);
            v.Set(expression);
            return v.EvaluateDouble();
        }
    }
}
