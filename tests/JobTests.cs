/*
 * Drives every public entry point the way a caller would. Arithmetic instances are built, given
 * text through Set, optionally linked to callbacks or an ArithmeticVariableDictionary, and then
 * read back through Evaluate, EvaluateDouble, EvaluateString, Get, Unused or the exception
 * properties. The static helpers of Arithmetic, PimsNLEArithmetic, PimsPropertyArithmetic and
 * ComplexMath are called directly. A test that changes a setting after Set shows that the setting
 * is read at evaluation time, not parse time.
 */
using System;
using System.Globalization;
using Xunit;

namespace EldaTix.Core.Expression.Tests
{
    /// <summary>
    /// One test for each job of the library, through its public classes as a caller uses them.
    /// </summary>
    public class JobTests
    {
        [Theory]
        [InlineData("2 + 3 * 4 - 10 / 5", "12")]
        [InlineData("1+-2 * +-1", "3")]
        [InlineData("2 ** 3 + 2 ^ 2 + 7 mod 4 + 7 % 4", "18")]
        [InlineData("(1 < 2) + (2 <= 2) + (3 > 4) + (3 >= 4) + (1 = 1) + (1 == 2) + (1 != 2) + (1 <> 1)", "4")]
        [InlineData("(1 =< 2) + (2 => 3) + (1 & 0) + (1 | 0)", "2")]
        [InlineData("round(sin 1 + cos 1 + tan 1 + ln e + sqrt 16 + log 100 + lg 10 + abs -1 + exp 0 + sign -5)", "12")]
        [InlineData("sinh 0 + cosh 0 + tanh 0 + asin 0 + acos 1 + atan 0 + asinh 0 + acosh 1 + atanh 0 + floor 1.5 + ceiling 1.5", "4")]
        [InlineData("atan2(0, 1) + root(27, 3) + max(1, 2) + min(3, 4) + round(pi)", "11")]
        [InlineData("left('abcdef', 2) + right(\"abcdef\", 1) + mid('abcdef', 2, 3) + trim(' x ')", "abfbcdx")]
        [InlineData("if(1, 'yes', 'no') + where(5, 1)", "yes5")]
        [InlineData("$1F {hexadecimal} + 1", "32")]
        [InlineData("2 # 1 + #(1)", "3")]
        public void Arithmetic_EvaluatesAnExpression(string expression, string expected)
        {
            var arithmetic = new Arithmetic();
            arithmetic.Set(expression);
            Assert.Equal(expected, arithmetic.EvaluateString());
        }

        [Fact]
        public void EvaluateDouble_EvaluatesInOneCall_AndRefusesLeftoverText()
        {
            // The static form parses and evaluates in one call. Unlike Set, it throws when text is
            // left over after the expression.
            Assert.Equal(7.5, Arithmetic.EvaluateDouble(CultureInfo.InvariantCulture, "1.5 * 5"));
            var ex = Assert.Throws<ParseException>(() => Arithmetic.EvaluateDouble(CultureInfo.InvariantCulture, "1+2 abc"));
            // Location is the zero-based index where the leftover "abc" starts.
            Assert.Equal(4, ex.Location);
            Assert.Equal("1+2 abc", ex.Expression);
        }

        [Fact]
        public void Culture_ReadsItsSeparators_AndGetGivesTheExpressionBackInAnyCulture()
        {
            var german = CultureInfo.GetCultureInfo("de-DE");
            var arithmetic = new Arithmetic();
            // de-DE reads the comma as the decimal separator and the semicolon as the list
            // separator. The value is 2 * 2.25 = 4.5, and it is printed the same way.
            arithmetic.Set(german, "max(1,5; 2) * 2,25");
            Assert.Equal("4,5", arithmetic.EvaluateString());
            Assert.Equal("max(1.5, 2) * 2.25", arithmetic.Get(CultureInfo.InvariantCulture));
            Assert.Equal("max(1,5; 2) * 2,25", arithmetic.Get(german));
        }

        [Fact]
        public void CallerNames_AreCheckedAtParseTime_AndValuedAtEvaluationTime()
        {
            // OnCheck runs at Set and accepts rate with no arguments and any other name with two.
            // The name it stores in CheckData comes back to OnValue, which gives rate the current
            // CallbackData and computes diff as a difference.
            var arithmetic = new Arithmetic
            {
                OnCheck = args => new ArithCheckResult { IsOk = args.Name == "rate" ? args.ParameterCount == 0 : args.ParameterCount == 2, CheckData = args.Name },
                OnValue = args => new ArithEvalResult { IsOk = true, Value = (string)args.CheckData == "rate" ? args.CallbackData : (double)args.Parameters[0] - (double)args.Parameters[1] },
                CallbackData = 10.0
            };
            arithmetic.Set("diff(rate, 3)");
            Assert.Equal(7.0, arithmetic.Evaluate());
            // No new Set is needed: rate now reads 20, so diff(rate, 3) gives 17.
            arithmetic.CallbackData = 20.0;
            Assert.Equal(17.0, arithmetic.EvaluateDouble());
        }

        [Fact]
        public void VariableDictionary_SuppliesItsVariables()
        {
            var arithmetic = new Arithmetic();
            var variables = new ArithmeticVariableDictionary();
            variables.Add("Rate", 2.5);
            variables.Add("unit", "kg");
            variables.Connect(arithmetic);
            // The name was added as "Rate" but is found as "RATE", so lookup ignores case. 2.5 * 2
            // prints as "5", and + then joins it to the strings.
            arithmetic.Set("RATE * 2 + ' ' + unit");
            Assert.Equal("5 kg", arithmetic.EvaluateString());
        }

        [Fact]
        public void Errors_TellWhereAndWhat()
        {
            var arithmetic = new Arithmetic();
            var parse = Assert.Throws<ParseException>(() => arithmetic.Set("1 + unknown"));
            Assert.Equal("1 + unknown", parse.Expression);
            Assert.Equal(11, parse.Location);
            // ToString puts a ● marker at Location, which here is the end of the text, after the
            // unknown name.
            Assert.Equal("1 + unknown●", parse.ToString());

            // Set does not throw for trailing text; it stops and keeps the rest in Unused.
            arithmetic.Set("1 + 2 )");
            Assert.Equal(")", arithmetic.Unused);

            arithmetic.Set("4 * (1 / 'a')");
            var evaluation = Assert.Throws<EvaluationException>(() => arithmetic.Evaluate());
            Assert.Equal("/", evaluation.Operation);
            // Dividing 1 by a string fails at "/". Stack holds the values still pending as text,
            // here 1 and then 4.
            Assert.Equal(new[] { "1", "4" }, evaluation.Stack);
        }

        [Fact]
        public void PimsNLEArithmetic_BracketsSpecialNames()
        {
            var arithmetic = new PimsNLEArithmetic();
            var variables = new ArithmeticVariableDictionary();
            variables.Add("a_b", 3);
            variables.Add("c", 4);
            variables.Connect(arithmetic);
            arithmetic.Set("a_b * c");
            Assert.Equal(12.0, arithmetic.Evaluate());
            Assert.Equal("a_b * c", arithmetic.Get());

            string[] args;
            string message;
            // Names come back once each, in order of first use, even though a_b appears twice.
            Assert.True(PimsNLEArithmetic.GetArgs("a_b * c + a_b", out args, out message));
            Assert.Equal(new[] { "a_b", "c" }, args);
            Assert.Equal(14.0, PimsNLEArithmetic.Evaluate("a_b * c + 2", new[] { "a_b", "c" }, new[] { 3.0, 4.0 }));
        }

        [Fact]
        public void PimsPropertyArithmetic_BracketsMarkedAndSpecialNames()
        {
            var arithmetic = new PimsPropertyArithmetic();
            var variables = new ArithmeticVariableDictionary();
            variables.Add("abc", 3);
            variables.Add("x_yz", 4);
            variables.Connect(arithmetic);
            arithmetic.Set("!abc * x_yz");
            Assert.Equal(12.0, arithmetic.Evaluate());
            // The ! mark on abc is kept when Get writes the expression back.
            Assert.Equal("!abc * x_yz", arithmetic.Get());

            string[] args;
            string message;
            Assert.True(PimsPropertyArithmetic.GetArgs("!abc * x_yz", out args, out message));
            Assert.Equal(new[] { "abc", "x_yz" }, args);
            Assert.Equal(14.0, PimsPropertyArithmetic.Evaluate("!abc * x_yz + 2", new[] { "abc", "x_yz" }, new[] { 3.0, 4.0 }));
        }

        [Fact]
        public void ComplexMath_InvertsTheHyperbolicFunctions()
        {
            // Each inverse is checked to 12 decimal places, including a negative argument for
            // ArcSinh.
            Assert.Equal(1.5, ComplexMath.ArcSinh(Math.Sinh(1.5)), 12);
            Assert.Equal(-1.5, ComplexMath.ArcSinh(Math.Sinh(-1.5)), 12);
            Assert.Equal(2.0, ComplexMath.ArcCosh(Math.Cosh(2.0)), 12);
            Assert.Equal(0.5, ComplexMath.ArcTanh(Math.Tanh(0.5)), 12);
        }
    }
}
