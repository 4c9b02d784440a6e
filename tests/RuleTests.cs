/*
 * Pins down the finer rules that the job tests depend on. It covers operator priority and
 * direction, operators without brackets, floored remainders, string comparison and joining,
 * culture separators, and where parsing stops. It also covers refused callback values, dice
 * ranges, and Get text that parses back to the same value. The static GetArgs and Evaluate of
 * PimsNLEArithmetic and PimsPropertyArithmetic are checked against their error messages and naming
 * rules.
 */
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace EldaTix.Core.Expression.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("1 + 2 * 3", "7")]
        [InlineData("8 - 3 - 2", "3")]
        [InlineData("2 ^ 3 ^ 2", "64")]
        [InlineData("-2 ^ 2", "4")]
        [InlineData("1 + 2 < 4 & 0 | 1", "1")]
        [InlineData("sqrt 4 + 5", "7")]
        [InlineData("abs -3 * 2", "6")]
        [InlineData("-7 mod 3", "2")]
        [InlineData("7 % -3", "-2")]
        [InlineData("'abc' = 'ABC'", "1")]
        [InlineData("'abc' < 'ABD'", "1")]
        [InlineData("'a' + 1", "a1")]
        [InlineData("if(0, 'yes', 'no')", "no")]
        [InlineData("1 =! 2", "1")]
        public void Operators_BindByPriority_LeftToRight_AndFollowTheirRules(string expression, string expected)
        {
            var arithmetic = new Arithmetic();
            arithmetic.Set(expression);
            Assert.Equal(expected, arithmetic.EvaluateString());
        }

        [Fact]
        public void Where_ThrowsWhenItsAssertionFails()
        {
            var arithmetic = new Arithmetic();
            arithmetic.Set("where(5, 0)");
            var ex = Assert.Throws<EvaluationException>(() => arithmetic.Evaluate());
            // where returns its first argument only when its second is true; otherwise the inner
            // exception carries this message.
            Assert.Equal("\"WHERE\" assertion failed.", ex.InnerException.Message);
        }

        [Theory]
        [InlineData("de-DE", "1,5 + max(1; 2,5)", "4", "")]
        [InlineData("de-DE", "1.5", "1", ".5")]
        public void Culture_SetsTheDecimalAndListSeparators(string culture, string expression, string expected, string unused)
        {
            var arithmetic = new Arithmetic();
            arithmetic.Set(CultureInfo.GetCultureInfo(culture), expression);
            Assert.Equal(expected, arithmetic.EvaluateString());
            Assert.Equal(unused, arithmetic.Unused);
        }

        [Theory]
        [InlineData("1 +", 3, "1 +")]
        [InlineData("(1 + 2", 6, "(1 + 2")]
        [InlineData("max(1 2)", 6, "max(1 ")]
        [InlineData("'abc", 1, "'")]
        [InlineData("$g", 1, "$")]
        [InlineData("1 + x", 5, "1 + x")]
        [InlineData("1 + -", 5, "1 + -")]
        [InlineData("sin", 3, "sin")]
        public void ParseErrors_TellTheirLocation(string expression, int location, string unusedFrom)
        {
            var arithmetic = new Arithmetic();
            var ex = Assert.Throws<ParseException>(() => arithmetic.Set(expression));
            Assert.Equal(expression, ex.Expression);
            Assert.Equal(location, ex.Location);
            Assert.Equal(expression.Substring(unusedFrom.Length), arithmetic.Unused);
        }

        [Fact]
        public void CallerValue_ThatIsRefused_IsAnEvaluationError()
        {
            // OnCheck accepts any name, so x parses. The refusal by OnValue only shows at
            // evaluation, as an EvaluationException naming x.
            var arithmetic = new Arithmetic
            {
                OnCheck = args => new ArithCheckResult { IsOk = true },
                OnValue = args => new ArithEvalResult { IsOk = false }
            };
            arithmetic.Set("x + 1");
            var ex = Assert.Throws<EvaluationException>(() => arithmetic.Evaluate());
            Assert.Equal("x", ex.Operation);
            Assert.Equal("User value \"x\" not available.", ex.InnerException.Message);
        }

        [Theory]
        [InlineData("f(10, 3)")]
        [InlineData("f( 10,3)")]
        [InlineData("f({first} 10 , 3)")]
        public void CallerFunction_TakesSpaceAndCommentsAroundItsArguments(string expression)
        {
            var arithmetic = new Arithmetic
            {
                OnCheck = args => new ArithCheckResult { IsOk = args.Name == "f" && args.ParameterCount == 2 },
                OnValue = args => new ArithEvalResult { IsOk = true, Value = (double)args.Parameters[0] - (double)args.Parameters[1] }
            };
            arithmetic.Set(expression);
            Assert.Equal(7.0, arithmetic.Evaluate());
        }

        [Fact]
        public void Dice_SumsCountDrawsFromOneToSides()
        {
            var seen = new HashSet<double>();
            var sums = new HashSet<double>();
            var one = new HashSet<double>();
            var single = new Arithmetic();
            single.Set("1 # 6");
            var three = new Arithmetic();
            three.Set("3 # 6");
            var function = new Arithmetic();
            function.Set("#(2)");
            // All three expressions are parsed once, and each evaluation rolls again.
            for (int draw = 0; draw < 300; draw++)
            {
                seen.Add(single.EvaluateDouble());
                var sum = three.EvaluateDouble();
                Assert.InRange(sum, 3, 18);
                sums.Add(sum);
                one.Add(function.EvaluateDouble());
            }
            // Across 300 single rolls, the chance of never seeing some face is tiny, so all six
            // faces are expected. #(2) must likewise give both 1 and 2.
            Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6 }, new SortedSet<double>(seen));
            Assert.True(sums.Count > 1);
            Assert.Equal(new double[] { 1, 2 }, new SortedSet<double>(one));
        }

        [Theory]
        [InlineData("8 - (3 - 2)", "", "8 - (3 - 2)")]
        [InlineData("8/(4/2)", "", "8 / (4 / 2)")]
        [InlineData("2 ^ (3 ^ 2)", "", "2 ^ (3 ^ 2)")]
        [InlineData("(8 - 3) - 2", "", "8 - 3 - 2")]
        [InlineData("2 * (3 mod 2)", "", "2 * (3 mod 2)")]
        [InlineData("'abc' + \"d'e\"", "", "'abc' + \"d'e\"")]
        [InlineData("$1F + 1", "", "$1F + 1")]
        [InlineData("[x y] * 2 + x", "", "[x y] * 2 + x")]
        [InlineData("1 + 2 * 3", "", "1 + 2 * 3")]
        [InlineData("-(1 + 2)", "", "-(1 + 2)")]
        [InlineData("sin(0) + cos(0)", "", "sin(0) + cos(0)")]
        [InlineData("max(1.5, 2)", "de-DE", "max(1,5; 2)")]
        public void Get_GivesTextThatParsesBackToTheSameExpression(string expression, string culture, string expected)
        {
            var arithmetic = new Arithmetic();
            var variables = new ArithmeticVariableDictionary();
            variables.Add("x y", 3);
            variables.Add("x", 4);
            variables.Connect(arithmetic);
            arithmetic.Set(expression);
            var value = arithmetic.Evaluate();
            var text = arithmetic.Get(CultureInfo.GetCultureInfo(culture));
            Assert.Equal(expected, text);
            // Parsing the written text in the same culture must give the value computed before.
            arithmetic.Set(CultureInfo.GetCultureInfo(culture), text);
            Assert.Equal(value, arithmetic.Evaluate());
        }

        [Theory]
        [InlineData("a_b @ 2", "Invalid character(s) found: @")]
        [InlineData("1 + 2", "At least one variable must be specified within a formula.")]
        [InlineData("a_b )", "Invalid expression: )")]
        [InlineData("a_b +", "Parse error. Attempt to read beyond end of expression.")]
        [InlineData("f(x)", "Parameter/function \"f\" not found.")]
        public void PimsNLEArithmetic_GetArgsRefusesABadFormula(string expression, string message)
        {
            string[] args;
            string error;
            Assert.False(PimsNLEArithmetic.GetArgs(expression, out args, out error));
            Assert.Equal(message, error);
        }

        [Fact]
        public void PimsNLEArithmetic_EvaluatesByTheRulesOfItsGetArgs()
        {
            string[] args;
            string error;
            // A name ending in an underscore is accepted here and is valued by position from args.
            Assert.True(PimsNLEArithmetic.GetArgs("x_ * 2", out args, out error));
            Assert.Equal(new[] { "x_" }, args);
            Assert.Equal(6.0, PimsNLEArithmetic.Evaluate("x_ * 2", args, new[] { 3.0 }));
        }

        [Fact]
        public void PimsPropertyArithmetic_GetArgsRefusesLeftoverText()
        {
            string[] args;
            string error;
            // Unlike PimsNLEArithmetic, this class does not take x_ as a name; it stops at the
            // underscore and reports the rest.
            Assert.False(PimsPropertyArithmetic.GetArgs("x_ * 2", out args, out error));
            Assert.Equal("Invalid expression : _ * 2", error);
        }

        [Theory]
        [InlineData("![$var#prop] * 2", "$var#prop", 3.0, 6.0)]
        [InlineData("[a_bc] + a_bc", "a_bc", 2.0, 4.0)]
        [InlineData("[[ab_c]] * 2", "ab_c", 2.0, 4.0)]
        public void PimsPropertyArithmetic_BracketsANameOnlyWhereItStandsOutsideBrackets(string expression, string name, double value, double expected)
        {
            string[] args;
            string error;
            Assert.True(PimsPropertyArithmetic.GetArgs(expression, out args, out error));
            Assert.Equal(new[] { name }, args);
            Assert.Equal(expected, PimsPropertyArithmetic.Evaluate(expression, args, new[] { value }));
        }
    }
}
