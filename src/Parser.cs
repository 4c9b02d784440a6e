/*
 * Turns an infix expression string into a postfix list of Operation objects, turns such a list
 * back into text, and evaluates it on a stack. Parse starts a recursive descent that runs
 * ParseDyadic through each priority level, then ParseMonadic, ParseFunction, ParseConstants and
 * ParseTerms, with ParseUser last. Every routine reads and advances the shared cursor _parsePoint
 * over _expression and appends to _list, so operands always land before their operator. Names the
 * tables don't know go to the check callback, which decides whether they exist. Regenerate reads a
 * list from its end to rebuild infix text, and Evaluate runs each entry's Action against one stack
 * and expects a single value to remain.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

namespace EldaTix.Core.Expression
{
    /// <summary>
    /// Parser and generator for expressions.
    /// </summary>
    internal class Parser
    {
        /// <summary>
        /// Shared by every Parser instance and created on first use by either "#" operation, so all
        /// dice draws come from one generator.
        /// </summary>
        private static Random _random;
        /// <summary>
        /// Output of the current Parse call, in postfix order; replaced by a new list at the start
        /// of each call.
        /// </summary>
        private List<Operation> _list;
        /// <summary>
        /// Text being parsed; _length holds its length and _parsePoint is the index of the next
        /// unread character, which every scanning helper moves past whatever it accepts.
        /// </summary>
        private string _expression;
        private int _length;
        private int _parsePoint;
        /// <summary>
        /// Highest dyadic priority, found by Parse from the _dyadic table; ParseDyadic switches to
        /// monadic parsing once the level goes past it.
        /// </summary>
        private double _maxLevel;
        /// <summary>
        /// Supplies the list separator for arguments, the decimal separator for numbers, the
        /// case-insensitive name matching and the number formatting in Regenerate.
        /// </summary>
        private readonly CultureInfo _culture;
        /// <summary>
        /// Called by FindPar with a name and argument count to ask whether a user parameter or
        /// function exists; when null, no user name is accepted.
        /// </summary>
        private readonly Func<ArithCheckArgs, ArithCheckResult> _check;
        /// <summary>
        /// Handed unchanged to each user operation that FindPar adds, as its Value.
        /// </summary>
        private readonly Func<ArithEvalArgs, ArithEvalResult> _value;
        /// <summary>
        /// Passed to user operations as their Context; when it is an Arithmetic, FindPar gives the
        /// check callback that object's Context instead.
        /// </summary>
        private readonly object _context;

        /// <summary>
        /// Binary operators grouped by Priority from 1 (logical) to 5 (power and dice); a higher
        /// number binds tighter. Within a level ParseDyadic tries entries in array order and takes
        /// the first match, so "+-" is tested before "+". Each Action pops the right operand first
        /// and then the left, because the left one was pushed earlier.
        /// </summary>
        static Operation[] _dyadic = new Operation[] {
            new Operation() {Name="&",  Priority=1, OperationType=OperationType.Dyadic, Action=stack => {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                // Any nonzero number counts as true and the result is 1.0 or 0.0, so 2 & 0 gives 0
                // and 2 | 0 gives 1; both values are cast to double.
                stack.Push((double)v1 != 0 && (double)v0 != 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="|",  Priority=1, OperationType=OperationType.Dyadic, Action=stack => {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                stack.Push((double)v1 != 0 || (double)v0 != 0 ? 1.0 : 0.0);
            }},

            new Operation() {Name="<",  Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                // Two numbers compare by value; if either side is not a double, both are turned
                // into text and compared ordinally ignoring case, so 'abc' = 'ABC' gives 1. The
                // comparison entries below follow this pattern, each with its own test.
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 < (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) < 0 ? 1.0 : 0.0);


            }},
            new Operation() {Name="<=",  Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 <= (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) <= 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="=<", Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 <= (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) <= 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name=">",  Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 > (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) > 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="=>",  Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 >= (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) >= 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name=">=", Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 >= (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) >= 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="=!", Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                // Same test as "!=" and "<>"; the three spellings differ only in text.
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 != (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) != 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="=",  Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 == (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) == 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="==", Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 == (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) == 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="!=", Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 != (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) != 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="<>", Priority=2, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 != (double)v1 ? 1.0 : 0.0);
                else
                    stack.Push(String.Compare(v0.ToString(),v1.ToString(),StringComparison.OrdinalIgnoreCase) != 0 ? 1.0 : 0.0);
            }},
            new Operation() {Name="===", Priority=2, OperationType=OperationType.Dyadic, Action=null},
            new Operation() {Name="~=", Priority=2, OperationType=OperationType.Dyadic, Action=null},
            new Operation() {Name="~~", Priority=2, OperationType=OperationType.Dyadic, Action=null},

            new Operation() {Name="+-", Priority=3, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                // "1+-2" reads as this one operator, so it subtracts, as 1 + -2 does.
                double v1 = (double)stack.Pop();
                stack.Push((double)stack.Pop() - v1);
            }},
            new Operation() {Name="+",  Priority=3, OperationType=OperationType.Dyadic, Action=stack =>
            {
                var v1 = stack.Pop();
                var v0 = stack.Pop();
                // If either side is not a double the two are joined as text, so 1 + 'a' gives
                // "1a"; with two numbers it adds.
                if( v1 is double && v0 is double)
                    stack.Push((double)v0 + (double)v1);
                else
                    stack.Push(v0.ToString()+v1.ToString());
            }},
            new Operation() {Name="-",  Priority=3, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                // For 8 - 3, 3 is popped into v1 and 8 comes off next, giving 5.
                double v1 = (double)stack.Pop();
                stack.Push((double)stack.Pop() - v1);
            }},
            new Operation() {Name="*",  Priority=4, OperationType=OperationType.Dyadic, Action=stack => stack.Push((double)stack.Pop() * (double)stack.Pop())},
            new Operation() {Name="/",  Priority=4, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                double v1 = (double)stack.Pop();
                stack.Push((double)stack.Pop() / v1);
            }},
            new Operation() {Name="mod",Priority=4, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                double v1 = (double)stack.Pop();
                double v0 = (double)stack.Pop();
                // The result takes the sign of the divisor: -7 mod 3 is -7 - floor(-2.33) * 3 = -7
                // + 9 = 2.
                stack.Push(v0 - Math.Floor(v0/v1)*v1);
            }},
            new Operation() {Name="%",  Priority=4, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                double v1 = (double)stack.Pop();
                double v0 = (double)stack.Pop();
                // Same floored formula as "mod".
                stack.Push(v0 - Math.Floor(v0/v1)*v1);
            }},
            new Operation() {Name="^",  Priority=5, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                double v1 = (double)stack.Pop();
                // Pow(left, right). Because ParseDyadic loops left to right at every level, 2 ^ 3
                // ^ 2 is read as (2 ^ 3) ^ 2 = 64.
                stack.Push(Math.Pow((double)stack.Pop(), v1));
            }},
            new Operation() {Name="**", Priority=5, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                double v1 = (double)stack.Pop();
                stack.Push(Math.Pow((double)stack.Pop(), v1));
            }},
            new Operation() {Name="#",   Priority=5, IsCommutative=false, OperationType=OperationType.Dyadic, Action=stack => {
                // In "n # s", the top of the stack is the side count s and below it is the count
                // n. The count is truncated towards zero. A non-positive count or side count gives
                // 0.
                double noSides = (double)stack.Pop();
                double noDice = (double)stack.Pop();
                if (noDice <= 0 || noSides <= 0)
                {
                    stack.Push(0.0);
                }
                else
                {
                    double result = 0;
                    if (_random == null)
                    {
                        _random = new Random();
                    }
                    // Each pass adds one draw from 1 to s, so "3 # 6" sums three separate draws.
                    for (int count = (int)noDice; count > 0; count--)
                    {
                        // Random.Next excludes its upper bound, hence the + 1; the side count is
                        // truncated too, so 6.9 sides still draws 1 to 6.
                        result += _random.Next(1, (int)noSides + 1);
                    }
                    stack.Push(result);
                }
            }}
        };
        /// <summary>
        /// Prefix signs. ParseMonadic reaches them only after every dyadic level, so they bind
        /// tighter than "^": -2 ^ 2 gives 4. Unary "+" leaves its operand on the stack untouched.
        /// </summary>
        static Operation[] _monadic = new Operation[] {
            new Operation() {Name="+-", Priority=3, IsCommutative=false, OperationType=OperationType.Monadic, Action=stack => stack.Push(-(double)stack.Pop())},
            new Operation() {Name="+",  Priority=3, OperationType=OperationType.Monadic, Action=stack => {}},
            new Operation() {Name="-",  Priority=3, OperationType=OperationType.Monadic, Action=stack => stack.Push(-(double)stack.Pop())},
        };
        /// <summary>
        /// Named functions. One whose Arguments is 1 takes just the next monadic operand and needs
        /// no brackets, so sin 1 + 2 means sin(1) + 2; larger counts require a bracketed list.
        /// HasVariableArgumentCount lets a call close early with fewer arguments.
        /// </summary>
        static Operation[] _functions = new Operation[] {
            new Operation() {Name="abs",    Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Abs((double)stack.Pop()))},
            new Operation() {Name="sin",    Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Sin((double)stack.Pop()))},
            new Operation() {Name="cos",    Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Cos((double)stack.Pop()))},
            new Operation() {Name="tan",    Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Tan((double)stack.Pop()))},
            new Operation() {Name="ln",     Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Log((double)stack.Pop()))},
            new Operation() {Name="sqrt",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Sqrt((double)stack.Pop()))},
            new Operation() {Name="log",    Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Log10((double)stack.Pop()))},
            new Operation() {Name="lg",     Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Log10((double)stack.Pop()))},
            new Operation() {Name="sinh",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Sinh((double)stack.Pop()))},
            new Operation() {Name="cosh",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Cosh((double)stack.Pop()))},
            new Operation() {Name="tanh",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Tanh((double)stack.Pop()))},
            new Operation() {Name="asin",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Asin((double)stack.Pop()))},
            new Operation() {Name="acos",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Acos((double)stack.Pop()))},
            new Operation() {Name="atan",   Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Atan((double)stack.Pop()))},
            new Operation() {Name="asinh",  Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(ComplexMath.ArcSinh((double)stack.Pop()))},
            new Operation() {Name="acosh",  Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(ComplexMath.ArcCosh((double)stack.Pop()))},
            new Operation() {Name="atanh",  Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(ComplexMath.ArcTanh((double)stack.Pop()))},
            new Operation() {Name="exp",    Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Exp((double)stack.Pop()))},
            new Operation() {Name="floor",  Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Floor((double)stack.Pop()))},
            new Operation() {Name="ceiling",Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Ceiling((double)stack.Pop()))},
            new Operation() {Name="round",  Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Round((double)stack.Pop()))},
            new Operation() {Name="sign",  Arguments=1, OperationType=OperationType.Function, Action=stack => stack.Push((double)Math.Sign((double)stack.Pop()))},
            new Operation() {Name="#",    Arguments=1, OperationType=OperationType.Function, Action=stack => {
                // Function form of "#", reached where an operand is expected, as in "#6"; after an
                // operand, "#" is read as the dyadic dice operator instead.
                double upperLimit = (double)stack.Pop();
                // A negative limit gives 0.
                if (upperLimit < 0)
                {
                    stack.Push(0.0);
                    return;
                }
                if (_random == null)
                {
                    _random = new Random();
                }
                // One draw from 1 to the truncated limit, so "#6" gives 1 to 6.
                stack.Push((double)_random.Next(1, (int)upperLimit + 1));
            }},

            new Operation() {Name="atan2",  Arguments=2, OperationType=OperationType.Function, Action=stack => {
                // Arguments keep their written order: atan2(y, x) passes y then x to Math.Atan2.
                double v1 = (double)stack.Pop();
                stack.Push(Math.Atan2((double)stack.Pop(), v1));
            }},
            new Operation() {Name="root",   Arguments=2, OperationType=OperationType.Function, Action=stack => {
                double v1 = (double)stack.Pop();
                // root(x, n) is x to the power 1/n, so root(8, 3) gives 2.
                stack.Push(Math.Pow((double)stack.Pop(), 1.0/v1));
            }},

            new Operation() {Name="left",   Arguments=2, OperationType=OperationType.Function, Action=stack => {
                double v1 = (double)stack.Pop();
                string v0 = stack.Pop().ToString();
                // left(s, n) is the first n characters of s as text, so left('hello', 2) gives
                // "he"; an n past the length throws, and Evaluate wraps that.
                stack.Push( v0.Substring( 0, (int)v1 ) );
            }},
            new Operation() {Name="right",  Arguments=2, OperationType=OperationType.Function, Action=stack => {
                double v1 = (double)stack.Pop();
                string v0 = stack.Pop().ToString();
                // right(s, n) keeps the last n characters: right('hello', 2) starts at index 5 - 2
                // = 3 and gives "lo".
                stack.Push( v0.Substring(v0.Length-(int)v1 ) );
            }},
            new Operation() {Name="mid",    Arguments=3, OperationType=OperationType.Function, Action=stack => {
                double v2 = (double)stack.Pop(), v1 = (double)stack.Pop();
                string v0 = stack.Pop().ToString();
                // Start is counted from 1: mid('hello', 2, 3) takes Substring(1, 3), giving "ell".
                stack.Push( v0.Substring( (int)v1-1, (int)v2) );
            }},
            new Operation() {Name="trim",    Arguments=1, OperationType=OperationType.Function, Action=stack => {
                // Any value is trimmed as text, so a number comes back as a string.
                string v0 = stack.Pop().ToString();
                stack.Push( v0.Trim() );
            }},

            new Operation() {Name="max",    Arguments=2, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Max((double)stack.Pop(), (double)stack.Pop()))},
            new Operation() {Name="min",    Arguments=2, OperationType=OperationType.Function, Action=stack => stack.Push(Math.Min((double)stack.Pop(), (double)stack.Pop()))},

            new Operation() {Name="if",     Arguments=3, OperationType=OperationType.Function, Action=stack => {
                // Pops in reverse: v0 is the third argument (the else value), v1 the second (the
                // then value), and the condition comes off last. Both branches have already been
                // evaluated by the time this runs.
                object v0 = stack.Pop();
                object v1 = stack.Pop();
                if( (double)stack.Pop() != 0) stack.Push(v1); else stack.Push(v0);
            }},
            new Operation() {Name="where",  Arguments=2, OperationType=OperationType.Function, Action=stack => {if( (double)stack.Pop() == 0) throw new ArithmeticException("\"WHERE\" assertion failed.");}},

            new Operation() {Name="sum",    Arguments=4, HasVariableArgumentCount=true, OperationType=OperationType.Function, Action=null},
            new Operation() {Name="product",Arguments=4, HasVariableArgumentCount=true, OperationType=OperationType.Function, Action=null},
            new Operation() {Name="into",   Arguments=4, HasVariableArgumentCount=true, OperationType=OperationType.Function, Action=null},
            new Operation() {Name="intc",   Arguments=4, HasVariableArgumentCount=true, OperationType=OperationType.Function, Action=null},
        };
        /// <summary>
        /// Named values with no arguments; ParseConstants tries them after functions, with the same
        /// case-insensitive match.
        /// </summary>
        static Operation[] _constants = new Operation[] {
            new Operation() {Name="pi", OperationType=OperationType.Value, Priority=100, Action=stack => stack.Push(Math.PI)},
            new Operation() {Name="e",  OperationType=OperationType.Value, Priority=100, Action=stack => stack.Push(Math.E)}
        };

        /// <summary>
        /// Only stores its settings; each Parse call sets up the rest of the state, so one instance
        /// can parse several expressions in turn.
        /// </summary>
        internal Parser(CultureInfo culture, Func<ArithCheckArgs, ArithCheckResult> check, Func<ArithEvalArgs, ArithEvalResult> value, object context)
        {
            _culture = culture;
            _check = check;
            _value = value;
            _context = context;
        }

        /// <summary>
        /// Returns the postfix list for expression. Parsing ends without error at the first text
        /// that is not an operator where one could follow; Unused then holds that text, so "1 2"
        /// yields just the number 1 and leaves "2".
        /// </summary>
        internal List<Operation> Parse(string expression)
        {
            // Recomputed each call; with the table above it comes to 5.
            _maxLevel = 0;
            foreach (var dyadic in _dyadic)
                _maxLevel = Math.Max(_maxLevel, dyadic.Priority);
            // A fresh list each call, so a list returned earlier is not changed by later parsing.
            _list = new List<Operation>();
            _expression = expression;
            _length = _expression.Length;
            _parsePoint = 0;
            // Leading whitespace and comments are skipped first, so that ParseTerms' end-of-text
            // check sees real content.
            Skip();
            // Level 1 binds loosest; the recursion climbs toward tighter levels from here.
            ParseDyadic(1);
            return _list;
        }

        /// <summary>
        /// Parses one operand at level + 1, then, while an operator of exactly this priority
        /// follows, parses another level + 1 operand and appends the operator after it. This makes
        /// every level left-associative: 1 - 2 - 3 becomes 1 2 - 3 -.
        /// </summary>
        void ParseDyadic(int level)
        {
            if (level > _maxLevel)
            {
                ParseMonadic();
            }
            else
            {
                ParseDyadic(level + 1);
                // Skip returns false at end of text, which ends the loop.
                while (Skip())
                {
                    bool found = false;
                    foreach (var operation in _dyadic)
                    {
                        if (operation.Priority == level && IsOperation(operation))
                        {
                            Skip();
                            ParseDyadic(level + 1);
                            _list.Add(operation);
                            found = true;
                            break;
                        }
                    }
                    // Text that is not an operator of this level goes back to the caller at the
                    // next looser level, which may accept it.
                    if (!found) break;
                }
            }
        }

        /// <summary>
        /// Prefix operators nest by recursion, so "--3" yields 3 - - and gives 3. Without one,
        /// parsing falls through to functions.
        /// </summary>
        void ParseMonadic()
        {
            foreach (var operation in _monadic)
            {
                if (IsOperation(operation))
                {
                    Skip();
                    ParseMonadic();
                    _list.Add(operation);
                    return;
                }
            }
            ParseFunction();
        }

        /// <summary>
        /// Tries each named function; if none matches the text, moves on to constants.
        /// </summary>
        void ParseFunction()
        {
            foreach (var operation in _functions)
            {
                if (IsOperation(operation))
                {
                    Skip();
                    if (operation.Arguments == 1)
                    {
                        // arg applies only to next monadic operator
                        ParseMonadic();
                        _list.Add(operation);
                    }
                    else
                    {
                        // Whitespace between the name and "(" was skipped above, so "max (1, 2)"
                        // is accepted.
                        if (!Check('('))
                            throw new ParseException($"Function \"{operation.Name}\" is not followed by \"(\".", null)
                            {
                                Expression = _expression,
                                Location = Location
                            };
                        // Starts at the declared count and drops when a variable-count call closes
                        // early.
                        int actualCount = operation.Arguments;
                        for (int noArgs = 0; noArgs < operation.Arguments; noArgs++)
                        {
                            Skip();
                            ParseDyadic(1); // Parse an expression; it could be a literal string (not an actual parameter, but valid syntax)
                            Skip();
                            if (noArgs < operation.Arguments - 1)
                            {
                                // Only a variable-count function may close before its last
                                // argument; with Arguments of 4, f(a, b) stops after the second
                                // argument with actualCount 2.
                                if (operation.HasVariableArgumentCount && Check(')'))
                                {
                                    actualCount = noArgs + 1;
                                    break;
                                }
                                // Arguments are separated by the culture's list separator, such as
                                // "," for the invariant culture, not by a fixed comma.
                                if (!Check(_culture.TextInfo.ListSeparator))
                                {
                                    throw new ParseException($"Function \"{operation.Name}\" arguments not separated by \"{_culture.TextInfo.ListSeparator}\".", null)
                                    {
                                        Expression = _expression,
                                        Location = Location
                                    };
                                }
                            }
                            else
                            {
                                // The last declared argument must be followed by ")", so extra
                                // arguments fail here.
                                if (!Check(')'))
                                {
                                    throw new ParseException($"Function \"{operation.Name}\" arguments not terminated by \")\".", null)
                                    {
                                        Expression = _expression,
                                        Location = Location
                                    };
                                }
                            }
                        }
                        // A shortened call gets a copy with its own count, leaving the shared
                        // static entry at its declared count.
                        if (actualCount != operation.Arguments)
                        {
                            var newOp = operation.Clone();
                            newOp.Arguments = actualCount;
                            _list.Add(newOp);
                        }
                        else
                            _list.Add(operation);
                    }
                    return;
                }
            }
            ParseConstants();
        }

        /// <summary>
        /// Resolves a name the tables don't know by asking the check callback. On success a user
        /// operation holding the name, argument count, value callback, context and the callback's
        /// data is appended; otherwise a ParseException at the current location is thrown.
        /// </summary>
        void FindPar(string name, int noParam)
        {
            object checkData = null;
            object callbackData = _context;
            if( _context is Arithmetic )
            {
                callbackData = (_context as Arithmetic).Context;
            }
            if (Check(callbackData, name, noParam, out checkData))
            {
                _list.Add(new OperationUser()
                {
                    Name = name,
                    Arguments = noParam,
                    OperationType = OperationType.Function,
                    Value = _value,
                    Context = _context,
                    Data = checkData
                });
                return;
            }
            throw new ParseException($"Parameter/function \"{name}\" not found.", null)
            {
                Expression = _expression,
                Location = Location
            };
        }

        /// <summary>
        /// Wraps the check callback; with no callback every name is reported missing and checkData
        /// is null.
        /// </summary>
        bool Check(object context, string name, int noParam, out object checkData)
        {
            if (_check != null)
            {
                var result = _check(new ArithCheckArgs
                {
                    CallbackData = context, Name = name, ParameterCount = noParam
                });
                checkData = result.CheckData;
                return result.IsOk;
            }
            checkData = null;
            return false;
        }

        /// <summary>
        /// If no constant matches, the text is read as a term.
        /// </summary>
        void ParseConstants()
        {
            foreach (var operation in _constants)
            {
                if (IsOperation(operation))
                {
                    _list.Add(operation);
                    return;
                }
            }
            ParseTerms();
        }

        /// <summary>
        /// Reads one operand: a bracketed subexpression, a "$" hex literal, a quoted string, a
        /// number, or else a user name via ParseUser.
        /// </summary>
        void ParseTerms()
        {
            // This fires for empty input and for an operator or function with nothing after it,
            // such as "1 +", "1 + -" or "sin".
            if (_parsePoint >= _length)
                throw new ArithmeticException("Attempt to read beyond end of expression.");
            // A bracket restarts at level 1, so any operator is allowed inside; a missing ")"
            // throws.
            if (_expression[_parsePoint] == '(')
            {
                _parsePoint++;
                Skip();
                ParseDyadic(1);
                Skip();
                if( !Check(')'))
                    throw new ArithmeticException("Expecting matching \")\".");
            }
            else if (_expression[_parsePoint] == '$')
            {
                // Hex literal (not a number, is displayed as such)
                string num = "";
                _parsePoint++;
                // Only ASCII hex digits are taken, so "$1Fg" stops before "g".
                while (_parsePoint < _length && "0123456789ABCDEFabcdef".IndexOf(_expression[_parsePoint]) >= 0)
                {
                    num += _expression[_parsePoint++];
                }
                if( num.Length == 0)
                    throw new ArithmeticException("No hexadecimal characters after \"$\".");
                // The "$" and digits are kept as the name so that Regenerate writes the hex form back.
                // Convert.ToInt32 throws OverflowException past eight digits. Eight-digit values
                // above 7FFFFFFF come out negative.
                _list.Add(new OperationValue("$" + num, Convert.ToInt32(num, 16)));
            }
            else if (_expression[_parsePoint] == '\'')
            {
                // Single quote. '...'
                string str = "";
                _parsePoint++;
                if (_parsePoint < _length)
                {
                    // The string runs to the next single quote with no escape, so a value can't
                    // contain the quote that delimits it, though it may contain the other kind.
                    int p = _expression.IndexOf('\'', _parsePoint);
                    if (p < 0)
                        throw new ArithmeticException("Mismatched '...'.");
                    str = _expression.Substring(_parsePoint, p - _parsePoint);
                    // The quotes are kept in the name so the literal can be written back as typed.
                    _list.Add(new OperationValue("'" + str + "'", str));
                    _parsePoint = p + 1;
                }
                else
                    throw new ArithmeticException("Expression ends in '.");
            }
            else if (_expression[_parsePoint] == '"')
            {
                // Double quote. "..."
                string str = "";
                _parsePoint++;
                if (_parsePoint < _length)
                {
                    int p = _expression.IndexOf('"', _parsePoint);
                    if (p < 0)
                        throw new ArithmeticException("Mismatched \"...\".");
                    str = _expression.Substring(_parsePoint, p - _parsePoint);
                    _list.Add(new OperationValue("\"" + str + "\"", str));
                    _parsePoint = p + 1;
                }
                else
                    throw new ArithmeticException("Expression ends in \".");
            }
            else if ("0123456789.".IndexOf(_expression[_parsePoint]) >= 0)
            {
                // A number is a run of digits, an optional decimal separator with more digits, and
                // an optional exponent. Signs are not part of it; a leading "-" is parsed as a
                // monadic operator.
                int end = _parsePoint;
                while (end < _length && Char.IsDigit(_expression, end)) end++;
                // The separator is matched as a whole string taken from the culture, so it may be
                // longer than one character.
                if (end < _length && String.Compare(_expression, end, _culture.NumberFormat.NumberDecimalSeparator, 0, _culture.NumberFormat.NumberDecimalSeparator.Length, StringComparison.Ordinal) == 0)
                {
                    end += _culture.NumberFormat.NumberDecimalSeparator.Length;
                    while (end < _length && Char.IsDigit(_expression, end)) end++;
                }
                if (end < _length)
                {
                    // The exponent may carry one sign, so under the invariant culture "1.5e-3" is
                    // taken whole.
                    if (_expression[end] == 'e' || _expression[end] == 'E')
                    {
                        end++;
                        if (end < _length && (_expression[end] == '+' || _expression[end] == '-'))
                            end++;
                        while (end < _length && Char.IsDigit(_expression, end)) end++;
                    }
                }
                var str = _expression.Substring(_parsePoint, end - _parsePoint);
                _parsePoint = end;
                // The slice is parsed with NumberStyles.Any in the parser's culture; 1.5e3 under
                // the invariant culture gives 1500. Marking it Number lets Regenerate reformat it.
                _list.Add(new OperationValue(str, Double.Parse(str, NumberStyles.Any, _culture))
                {
                    OperationType = OperationType.Number
                });
            }
            else
                ParseUser();
        }
        /// <summary>
        /// Reads a user name, either in square brackets or as a run of letters and digits, plus an
        /// optional bracketed argument list, and hands the name and argument count to FindPar.
        /// </summary>
        void ParseUser()
        {
            string name = "";
            // Brackets let a name contain spaces or symbols: [unit price] becomes the name "unit
            // price".
            if (Check('['))
            {
                int end = _expression.IndexOf(']', _parsePoint);
                if (end <= 0) throw new ArithmeticException("Mismatched ].");
                name = _expression.Substring(_parsePoint, end - _parsePoint);
                _parsePoint = end + 1;
            }
            else
            {
                // An unbracketed name stops at the first character that is not a letter or digit,
                // so "rate2*3" yields "rate2".
                int end = _parsePoint;
                while (end < _length && Char.IsLetterOrDigit(_expression, end)) end++;
                name = _expression.Substring(_parsePoint, end - _parsePoint);
                _parsePoint = end;
            }
            if (name.Length > 0)
            {
                Skip();
                int arity = 0;
                // Each argument is a full expression and arity counts them; with no brackets the
                // name is looked up with 0 arguments, as a parameter.
                if (Check('('))
                {
                    do
                    {
                        arity++;
                        Skip();
                        ParseDyadic(1);
                        Skip();
                    } while (Check(_culture.TextInfo.ListSeparator));
                    if( !Check(')') )
                        throw new ArithmeticException("Mismatched function bracket ).");
                }
                FindPar(name,arity);
                return;
            }
            throw new ArithmeticException("Can't process term in expression.");
        }

        /// <summary>
        /// Matches operation.Name case-insensitively at the cursor and, on success, moves the
        /// cursor past it; nothing is consumed on failure. A match also needs a boundary: for a
        /// symbol operation the next character must not be a Unicode symbol, and for any other it
        /// must not be a letter or digit.
        /// </summary>
        bool IsOperation(Operation operation)
        {
            int p = _parsePoint + operation.Name.Length;
            if (p > _length) return false;
            if (IsNext(operation.Name))
            {
                // At end of text there is no next character to test, so the match is accepted.
                if (p == _length)
                {
                    _parsePoint = p;
                    return true;
                }
                char c = _expression[p];
                if (operation.IsSymbol)
                {
                    if (!Char.IsSymbol(c))
                    {
                        _parsePoint = p;
                        return true;
                    }
                }
                else
                {
                    if (!Char.IsLetterOrDigit(c))
                    {
                        _parsePoint = p;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares one character ignoring case in the parser's culture; false at end of text.
        /// </summary>
        bool IsNext(char s)
        {
            if (_parsePoint < _length && Char.ToLower(s, _culture) == Char.ToLower(_expression[_parsePoint], _culture))
                return true;
            return false;
        }

        bool IsNext(string s)
        {
            // Case-insensitive, culture-aware comparison of s against the text at the cursor, so
            // "MOD" and "Pi" match their table entries.
            if (_parsePoint + s.Length <= _length && String.Compare(s, 0, _expression, _parsePoint, s.Length, true, _culture) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Consumes s only when it comes next; otherwise the cursor stays.
        /// </summary>
        bool Check(char s)
        {
            if (IsNext(s))
            {
                _parsePoint += 1;
                return true;
            }
            return false;
        }

        bool Check(string s)
        {
            if (IsNext(s))
            {
                _parsePoint += s.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Skips whitespace and {...} comments wherever it is called between tokens. An unclosed
        /// "{" swallows the rest of the text. Returns whether any text remains.
        /// </summary>
        bool Skip()
        {
            while (_parsePoint < _length)
            {
                var c = _expression[_parsePoint];
                if (Char.IsWhiteSpace(c))
                    _parsePoint++;
                else if (c == '{')
                {
                    _parsePoint = _expression.IndexOf('}', _parsePoint);
                    if (_parsePoint < 0)
                        _parsePoint = _length;
                    else
                        _parsePoint++;
                }
                else
                    break;
            }
            return _parsePoint < _length;
        }

        /// <summary>
        /// Rebuilds infix text from a postfix list like the one Parse returns. The root is the last
        /// entry, so the walk starts there and moves backwards.
        /// </summary>
        internal string Regenerate(IList<Operation> list)
        {
            int start = list.Count - 1;
            return Regenerate(list, ref start, 0);
        }

        /// <summary>
        /// Consumes the subtree ending at start, leaving start just before it. parentPriority is
        /// the binding the surrounding context needs; 0 means no brackets are ever added.
        /// </summary>
        string Regenerate(IList<Operation> list, ref int start, double parentPriority)
        {
            var operation = list[start--];
            switch (operation.OperationType)
            {
                // The stored action is run on a scratch stack; a double result is rewritten in the
                // parser's culture, so the literal's original spelling is not kept.
                case OperationType.Number:
                    var testStack = new Stack();
                    operation.Action(testStack);
                    if( testStack.Peek() is Double)
                        return ((double)testStack.Peek()).ToString(_culture);
                    return operation.Name;
                case OperationType.Value:
                    return operation.Name;
                case OperationType.Monadic:
                    // Priority 100 is above every dyadic level, so a dyadic operand gets brackets:
                    // the list for -(1 + 2) comes back as "-(1 + 2)".
                    return operation.Name + Regenerate(list, ref start, 100);
                case OperationType.Dyadic:
                    // The right operand is read first because it sits nearer the end of the
                    // postfix list.
                    // Operators of one priority are read left to right, so a right operand of the
                    // same priority stood in brackets and keeps them: "8 - (3 - 2)" stays as it is,
                    // while "(8 - 3) - 2" comes back as "8 - 3 - 2".
                    string v1 = Regenerate(list, ref start, operation.Priority + 0.5);
                    string v0 = Regenerate(list, ref start, operation.Priority);
                    string s = v0 + " " + operation.Name + " " + v1;
                    // Brackets are added when the child's priority is lower than the parent's.
                    if( operation.Priority < parentPriority) s = "(" + s + ")";
                    return s;

                case OperationType.Function:
                    // A caller's name that is not all letters and digits is read back in brackets.
                    string name = operation is OperationUser && !Array.TrueForAll(operation.Name.ToCharArray(), Char.IsLetterOrDigit) ? "[" + operation.Name + "]" : operation.Name;
                    // A zero-argument function, such as a user parameter, is written bare.
                    if (operation.Arguments == 0)
                        return name;
                    s = "";
                    // Arguments come off the list last first, so each one is prepended. For the
                    // list 1 2 max, the first pass gives "2)", the second "1, 2)" with a comma
                    // separator, and the result is "max(1, 2)". Arguments get priority 0 and never
                    // gain brackets, and a call written as sin 1 comes back as sin(1).
                    for (int count = 0; count < operation.Arguments; count++)
                    {
                        if (count == 0)
                            s = ")";
                        else
                            s = _culture.TextInfo.ListSeparator + " " + s;
                        s = Regenerate(list, ref start, 0) + s;
                    }
                    return name + "(" + s;

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Runs each operation's Action in list order on one stack. It is static and uses only its
        /// arguments.
        /// </summary>
        internal static object Evaluate(CultureInfo culture, IList<Operation> list)
        {
            var stack = new Stack();
            foreach (var op in list)
            {
                try
                {
                    op.Action(stack);
                }
                catch (Exception ex)
                {
                    // Any failure, such as a bad cast when text meets a numeric operator, is
                    // wrapped with the failing operation and the stack as it stood.
                    throw new EvaluationException("Evaluation error", culture, op, stack, ex);
                }
            }
            // A well-formed list leaves exactly one value; any other count is reported along with
            // the stack.
            if (stack.Count != 1)
                throw new EvaluationException($"Stack has {stack.Count} items; expecting 1.", culture, null, stack, null);
            return stack.Pop();
        }

        /// <summary>
        /// Text from the cursor to the end; after Parse it holds whatever the parser stopped at,
        /// and it is empty when all input was used.
        /// </summary>
        internal string Unused { get { return _expression.Substring(_parsePoint); } }

        /// <summary>
        /// Current parse location.
        /// </summary>
        internal int Location { get { return _parsePoint; } }
    }
}
