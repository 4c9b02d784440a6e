using System;
using System.Collections.Generic;
using System.Globalization;

namespace EldaTix.Core.Expression
{
  /// <summary>
  /// Describes an operation or value to the parser
  /// </summary>
  public class Operation
  {
    private string _name;
    internal Action<System.Collections.Stack> Action;

    /// <summary>
    /// default constructor
    /// </summary>
    public Operation()
    {
      IsCommutative = true;
    }

    /// <summary>
    /// Name of the operation
    /// </summary>
    public string Name
    {
      get
      {
        return _name;
      }
      set
      {
        _name = value;

        // Setting the name recomputes IsSymbol: a name with no letter or digit, such as "+" or
        // "**", is a symbol, while "sin" or "log10" is not. An empty name counts as a symbol, and
        // a null name throws inside the foreach.
        IsSymbol = true;
        foreach (var c in _name)
        {
          if (char.IsLetterOrDigit(c))
          {
            IsSymbol = false;
            break;
          }
        }
      }
    }
    /// <summary>
    /// True when the operation is a symbol, for instance the add operation.
    /// </summary>
    public bool IsSymbol { get; private set; }
    /// <summary>
    /// True when this operation is commutative.
    /// </summary>
    public bool IsCommutative { get; set; }
    /// <summary>
    /// True when this operation has a variable number of arguments.
    /// </summary>
    public bool HasVariableArgumentCount { get; set; }
    /// <summary>
    /// The type of this operation, op, op left, op right, left op or data.
    /// </summary>
    public OperationType OperationType { get; set; }
    /// <summary>
    /// The priority of this operation
    /// </summary>
    public int Priority { get; set; }
    /// <summary>
    /// The number of arguments to the operation
    /// </summary>
    public int Arguments { get; set; }

    /// <summary>
    /// Returns the Name of the operation, helper function for debugging.
    /// </summary>
    /// <returns>Name</returns>
    public override string ToString()
    {
      return Name;
    }

    /// <summary>
    /// Clones this instance of the operation
    /// </summary>
    /// <returns>a new instance of the clone</returns>
    public virtual Operation Clone()
    {
      // This is a shallow copy that shares the same Action delegate. Name is assigned before
      // IsSymbol, so the copied IsSymbol overrides the value the Name setter derives.
      return new Operation
      {
        Name = Name,
        IsCommutative = IsCommutative,
        IsSymbol = IsSymbol,
        HasVariableArgumentCount = HasVariableArgumentCount,
        Action = Action,
        Arguments = Arguments,
        OperationType = this.OperationType,
        Priority = Priority
      };
    }
  }

  /// <summary>
  /// This is an operation for a caller variable or function; its value is fetched through the
  /// OnValue callback each time the action runs.
  /// </summary>
  internal class OperationUser : Operation
  {
    public OperationUser()
    {
      this.Action = (stack) =>
        {
          object result;
          var parameters = new object[this.Arguments];
          // Pops in reverse, so parameters[0] is the first argument written; for f(a,b), b is on
          // top of the stack and lands in slot 1.
          for (int index = 1; index <= this.Arguments; index++)
            parameters[this.Arguments - index] = stack.Pop();
          var context = this.Context;
          // When the context is the owning evaluator, it passes along the evaluator's CallbackData
          // at run time, so changes to CallbackData after parsing take effect.
          if (this.Context is Arithmetic)
            context = (this.Context as Arithmetic).Context;
          // A callback that reports success with a null value is treated as a failure, and the
          // evaluation exception is thrown.
          if (this.Eval(context, this.Data, parameters, out result) && result != null)
          {
            if (result is string)
            {
              stack.Push(result);
              return;
            }
            // Values that can be turned into numbers are pushed as doubles. Anything the
            // conversion rejects falls back to its ToString text, so the stack only holds doubles
            // or strings.
            try
            {
              stack.Push(Convert.ToDouble(result));
            }
            catch
            {
              stack.Push(result.ToString());
            }
            return;
          }
          else
            throw new EvaluationException(String.Format(CultureInfo.InvariantCulture, "User value \"{0}\" not available.", this.Name), null, this, stack, null);
        };
    }
    internal object Context;
    internal object Data;
    internal Func<ArithEvalArgs, ArithEvalResult> Value;
    bool Eval(object context, object data, object[] parameters, out object value)
    {
      var result = this.Value(new ArithEvalArgs { CallbackData = context, CheckData = data, Parameters = parameters });
      value = result.Value;
      return result.IsOk;
    }
  }

  /// <summary>
  /// Describes a value operation
  /// </summary>
  public class OperationValue : Operation
  {
    /// <summary>
    /// Priority 100 places literals and values above every operator during parsing.
    /// </summary>
    internal OperationValue(string text, double value)
    {
      Name = text;
      Action = (stack) => { stack.Push(value); };
      this.OperationType = Expression.OperationType.Value;
      Priority = 100;
    }
    internal OperationValue(string text, string value)
    {
      Name = text;
      Action = (stack) => { stack.Push(value); };
      this.OperationType = Expression.OperationType.Value;
      Priority = 100;
    }
  }

  /// <summary>
  /// This class is an arithmetic expression evaluator.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This class allows you to evaluate arithmetic expressions with,
  /// operators for addition, subtraction, multiplication and division, power,
  /// square root, sine, cosine, tangent, sinh, cosh, tanh,
  /// arc sine, arc cosine, arc tangent, natural log, log base 10,
  /// exponent, x-th root, such as 2 + 3 * 3.1415926535 / ((4+ 5) ^ 1.5 -
  /// 1.27^3) and what not, You can have your own variables and expressions
  /// symbols.
  /// </para>
  /// <para>
  /// This class compiles the expression into an intermediate form.  Then,
  /// whenever the Evaluate method is called, it will evaluate the
  /// intermediate form of the expression.  If you change the
  /// expression, call the Set method before you call the Evaluate
  /// method.  Setting the expression each time you evaluate is less
  /// efficient than leaving it set because it must compile the intermediate
  /// form each time.
  /// </para>
  /// </remarks>
  /// <example>
  /// <para>
  /// An Example:
  /// <code>
  /// Arithmetic eval = new Arithmetic();
  /// eval.Set("sqrt(2) - (3 * 6)");
  /// eval.Evaluate();
  /// </code>
  /// </para>
  /// </example>
  /// <seealso cref="Set(string)"/>
  /// <seealso cref="Evaluate"/>
  /// <seealso cref="EvaluateDouble"/>
  /// <seealso cref="Get(CultureInfo)"/>
  /// <seealso cref="EvaluateString"/>
  /// <seealso cref="EvaluationException"/>
  /// <seealso cref="ParseException"/>
  public class Arithmetic
  {
    private object _callbackData;
    private Func<ArithCheckArgs, ArithCheckResult> _check;
    private Func<ArithEvalArgs, ArithEvalResult> _value;
    private IList<Operation> _parsed;
    private CultureInfo _culture;
    private string _expression;
    private string _unused;

    /// <summary>
    /// Internal helper
    /// </summary>
    internal object Context
    {
      get
      {
        return this._callbackData;
      }
    }

    /// <summary>
    /// Sets the expression to be evaluated in the invariant culture (English
    /// US).  If you want to use a different culture, then see the Culture
    /// property.
    /// </summary>
    /// <param name="expression">The expression to evaluate.</param>
    /// <remarks>
    /// <para>
    /// This sets the expression to be parsed and evaluated.  If you don't want
    /// to take advantage of the Unused property, then you can just Set to a
    /// new string and Evaluate is called.
    /// </para>
    /// <para>
    /// This function calls the Parse function and stores the compiled expression
    /// for the Evaluate method.
    /// </para>
    /// </remarks>
    public void Set(string expression)
    {
      Set(CultureInfo.InvariantCulture, expression);
    }

    /// <summary>
    /// Sets the expression to be evaluated in the specified culture.
    /// </summary>
    /// <param name="culture">The culture to evaluate in.</param>
    /// <param name="expression">The expression to evaluate.</param>
    /// <remarks>
    /// This sets the expression to be parsed and evaluated.  If you don't want
    /// to take advantage of the Unused property, then you can just Set to a
    /// new string and Evaluate is called.
    /// <para>
    /// This function calls the Parse function and stores the compiled expression
    /// for the Evaluate method.
    /// </para>
    /// </remarks>
    public void Set(CultureInfo culture, string expression)
    {
      // The fields are written before parsing, so a parse failure leaves the new expression, and
      // its culture, in place with no compiled form, as before the first Set.
      this._expression = expression;
      this._unused = this._expression;
      this._culture = culture;
      this._parsed = null;

      // The current OnCheck and OnValue are captured here; assigning the callbacks after Set has
      // no effect until Set is called again.
      Parser inst = new Parser(_culture, this._check, this._value, this);
      try
      {
        _parsed = inst.Parse(expression);
      }
      catch (ArithmeticException ex)
      {
        throw new ParseException("Parse error.", ex)
        {
          Expression = expression,
          Location = inst.Location
        };
      }
      finally
      {
        // This runs in finally so that Unused reflects the parser's progress even when parsing
        // fails.
        this._unused = inst.Unused;
      }
    }

    /// <summary>
    /// The current used culture information
    /// </summary>
    public CultureInfo CultureInfo
    {
      get
      {
        return _culture;
      }
    }

    /// <summary>
    /// Returns the original expression that was set
    /// </summary>
    /// <returns>
    /// If Set has not been called, this will return Null.
    /// </returns>
    public string Get()
    {
      return _expression;
    }

    /// <summary>
    /// Returns the compiled expression in a form with the given culture format.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This gets a string representation of the compiled arithmetic expression.
    /// This is so you can store the parsed string in a custom format for future
    /// use.
    /// </para>
    /// <para>
    /// Possible use for this function, it allows you to create a Grid or CSV
    /// with a particular field value that you want to evaluate multiple times
    /// for different columns.  For instance, in a CSV file that has a row
    /// which is an expression, and all other columns in that row refer to
    /// the expression's columns.
    /// </para>
    /// </remarks>
    /// <returns>null if Set has not been called yet.</returns>
    public string Get(CultureInfo culture)
    {
      // A set but empty expression, or one that failed to parse, also returns null here.
      if (String.IsNullOrEmpty(_expression) || _parsed == null)
        return null;

      // This passes _callbackData where Set passes the evaluator itself; the regenerated text uses
      // the given culture, such as a decimal comma.
      Parser inst = new Parser(culture, this._check, this._value, this._callbackData);
      return inst.Regenerate(_parsed);
    }

    /// <summary>
    /// Contains the text from the string that was not consumed by the parser.
    /// </summary>
    public string Unused
    {
      get
      {
        return _unused;
      }
    }

    /// <summary>
    /// Evaluates the given arithmetic expression into a double.
    /// </summary>
    /// <returns>
    /// If the result is out of bounds of double, then NaN could
    /// be returned, or an Exception could be thrown depending on
    /// the environment.
    /// </returns>
    /// <seealso cref="Evaluate"/>
    public static double EvaluateDouble(CultureInfo culture, string equation)
    {
      Arithmetic arith = new Arithmetic();
      arith.Set(culture, equation);
      // A trailing leftover, such as "1+2 abc", is an error here. The Location is the offset where
      // the leftover begins: an equation of length 7 with an Unused of length 3 gives offset 4.
      if (arith.Unused.Length > 0)
      {
        throw new ParseException("Unused part of expression \"" + arith.Unused + "\".", null)
        {
          Location = (equation.Length - arith.Unused.Length),
          Expression = equation
        };
      }
      return arith.EvaluateDouble();
    }

    /// <summary>
    /// Callback function to check if a string is a valid variable name
    /// and to also create callback identification data
    /// </summary>
    /// <remarks>
    /// <para>
    /// The callback to check for valid variables only gets called when we see a good name
    /// so it first comes through as parsing occurs on known valid
    /// operations before it comes across unknowns this handler gets called, the
    /// unknown could be a variable, but it could also be some kind of invalid
    /// string "#%$#$@" that is not known about.
    /// </para>
    /// <para>
    /// It is this handler's responsibility to check if the variable is
    /// known, and what parameters it can accept.  Then it is expected to
    /// provide a simple 'data' object that will help determine what
    /// variable value to return when the ArithmeticValue callback is called.
    /// The object that you give back can be anything, like the name of
    /// the variable, or a handle that will identify the actual variable
    /// from your code.
    /// </para>
    /// </remarks>
    public Func<ArithCheckArgs, ArithCheckResult> OnCheck
    {
      set
      {
        this._check = value;
      }
      get
      {
        return this._check;
      }
    }

    /// <summary>
    /// Callback function to convert a variable name, and match of parameters
    /// into an actual variable value.
    /// </summary>
    /// <remarks>
    /// This callback occurs when an actual value is needed.  The ArithmeticCheck
    /// handler has preprocessed the valid value and has packed the '_checkData'
    /// object, which will then be given to this function to enable it to
    /// determine what the value of the variable is.
    /// </remarks>
    public Func<ArithEvalArgs, ArithEvalResult> OnValue
    {
      set
      {
        this._value = value;
      }
      get
      {
        return this._value;
      }
    }

    /// <summary>
    /// Callback function to send data to device in the two callback functions.
    /// This object will be collected from the Arithmetic object.
    /// </summary>
    public object CallbackData
    {
      set
      {
        this._callbackData = value;
      }
      get
      {
        return this._callbackData;
      }
    }

    /// <summary>
    /// Calculates and returns a double value from the compiled expression.
    /// </summary>
    /// <returns>
    /// If the result is out of bounds of double, then NaN could
    /// be returned, or an Exception could be thrown depending on
    /// the environment.
    /// </returns>
    /// <seealso cref="Evaluate"/>
    public double EvaluateDouble()
    {
      // The conversion uses the parse culture, so a string result is read with that culture's
      // number format and throws if it is not numeric.
      return Convert.ToDouble(Evaluate(), _culture);
    }

    /// <summary>
    /// Formats the evaluated expression into a string with the current culture.
    /// </summary>
    /// <remarks>
    /// If the result is a number with a large amount of decimal places, this
    /// function will determine the quality like when you type a number into
    /// the Watch window.  For instance, if the value is
    /// 2.24999999999999999999999999999, then this function will return 2.25
    /// because 2.25 is what you need to go from double to 2.24999999999999999999999999999
    /// to get the same number.
    /// </remarks>
    /// <seealso cref="EvaluateDouble"/>
    /// <seealso cref="Evaluate"/>
    public string EvaluateString()
    {
      // Formats with the culture used at Set, not the thread's culture.
      return String.Format(_culture, "{0}", Evaluate());
    }

    /// <summary>
    /// Calculates and returns an object from the compiled expression.
    /// </summary>
    /// <remarks>
    /// The object returned is a double unless one the objects you use
    /// expects and returns something else internally, but that's unlikely.
    /// You can cast the object to double and it should work.
    /// </remarks>
    /// <seealso cref="EvaluateDouble"/>
    public object Evaluate()
    {
      // Calling this before Set passes a null compiled list and a null culture.
      return Parser.Evaluate(_culture, this._parsed);
    }
  }
}
