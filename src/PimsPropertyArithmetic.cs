/*
 * Wraps the base Arithmetic parser with a rewrite pass before the base Set: "!" forms become
 * bracketed names, runs of at least three letters, digits, %, _ or $ that contain %, _ or $ and
 * are not already inside brackets are bracketed, and doubled brackets collapse to one pair. Get
 * returns the caller's text unchanged. GetArgs parses with a throwaway parser whose OnCheck
 * callback collects names and fails only on a non-empty Unused. Evaluate fills a variable
 * dictionary from parallel arrays, connects it to a fresh parser, sets the expression and
 * evaluates it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EldaTix.Core.Expression
{
    public class PimsPropertyArithmetic : Arithmetic
    {
        /// <summary>
        /// Keeps the unrewritten input so Get returns what the caller passed.
        /// </summary>
        private string _rawexpression;

        public new void Set(string expression)
        {
            Set(CultureInfo.InvariantCulture, expression);
        }

        public new void Set(CultureInfo culture, string expression)
        {
            _rawexpression = expression;

            // Handle any pre-parsing (improvements) to expression here.
            // Below, variables are "improved" (i.e. also known as "bracketalized")

            // convert any ![$variables#props or !$variables#props into [$variables#props]
            Regex tempRegEx = new Regex(@"\!\[(.{3,}?)\]", RegexOptions.CultureInvariant);
            // The lazy group needs at least three characters and ends at the first "]" after them,
            // so "![$v#p]+1" becomes "[$v#p]+1".
            expression = tempRegEx.Replace(expression, "[$1]");
            tempRegEx = new Regex(@"\!(...)", RegexOptions.CultureInvariant);
            // Any remaining "!" takes exactly the next three characters, whatever they are:
            // "!$ab+1" becomes "[$ab]+1".
            expression = tempRegEx.Replace(expression, "[$1]");

            //bracketalize (improve) variables.
            string re = "[A-Za-z0-9%_\\$]{3,}";
            int lastindex = 0;
            var ret = new StringBuilder(expression.Length + 10);
            // In "[$ab#p]" the run "$ab" starts at 1, where the last '[' is at 0 and the last ']'
            // is at -1, so it is not bracketed again.
            foreach (Match m in Regex.Matches(expression, re))
            {
                // The second test skips a token whose own place lies inside a bracket pair.
                if (Regex.Match(m.Value, "[%_\\$]", RegexOptions.CultureInvariant).Success
                    && expression.LastIndexOf('[', m.Index) <= expression.LastIndexOf(']', m.Index))
                {
                    // For example, "x_1a+5" becomes "[x_1a]+5", while "x_" stays as it is because
                    // it is shorter than three characters.
                    ret.Append(expression.Substring(lastindex, m.Index - lastindex)).Append('[').Append(m.Value).Append(']');
                    lastindex = m.Index + m.Value.Length;
                }
            }
            // Appends the text after the last bracketed run, or the whole expression if none was
            // bracketed.
            if (lastindex < expression.Length) ret.Append(expression.Substring(lastindex));
            expression = ret.ToString();
            // remove redundant brackets from double brackets.
            Regex r = new Regex(@"\[{2,}(.*?)\]{2,}");
            // The lazy group stops at the first run of two or more closing brackets, so "[[$ab]]"
            // becomes "[$ab]".
            expression = r.Replace(expression, "[$1]");

            base.Set(culture, expression);
        }

        public new string Get()
        {
            return _rawexpression;
        }

        public static bool GetArgs(string expression, out string[] args, out string errormsg)
        {
            // There is no character or variable-count check here; only Unused can make the result
            // false.
            bool ok = true;
            errormsg = null;
            var rhsVariables = new List<string>();
            var varparser = new PimsPropertyArithmetic();

            varparser.OnCheck = (ArithCheckArgs _args) =>
            {
                // Accepts only parameterless names and records each once, in first-seen order.
                var result = new ArithCheckResult() { IsOk = _args.ParameterCount == 0 };
                if (result.IsOk && !rhsVariables.Contains(_args.Name))
                    rhsVariables.Add(_args.Name);
                return result;
            };
            // With no try block, exceptions from Set reach the caller.
            varparser.Set(expression);

            // Args are set before the Unused check, so names are returned even when the call
            // fails.
            args = rhsVariables.ToArray();
            if (!string.IsNullOrEmpty(varparser.Unused))
            {
                errormsg = "Invalid expression : " + varparser.Unused;
                ok = false;
            }
            return ok;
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

            PimsPropertyArithmetic v = new PimsPropertyArithmetic();
            // Each call uses a fresh parser in the order connect, Set, evaluate.
            dict.Connect(v);
            v.Set(expression);
            return v.EvaluateDouble();
        }
    }
}
