using System;
using System.Collections.Generic;

namespace EldaTix.Core.Expression
{
  /// <summary>
  /// Arguments for the ArithmeticCheck callback method
  /// </summary>
  /// <remarks>
  /// This argument block is given back to the ArithmeticEval callback, allowing
  /// the callback to further decode calls.
  /// </remarks>
  /// <example>
  /// <code>
  /// private ArithCheckResult ArithCheck(ArithCheckArgs args)
  /// {
  ///   return new ArithCheckResult { IsOk = args.ParameterCount == 0 &amp;&amp; variableDictionary.ContainsKey(args.Name), CheckData = args.Name };
  /// }
  /// </code>
  /// </example>
  public class ArithCheckArgs
  {
    /// <summary>
    /// The callbackData passed to Arithmetic.CallbackData
    /// </summary>
    public object CallbackData { get; set; }
    /// <summary>
    /// The name to be checked
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// The number of parameters of Name
    /// </summary>
    public int ParameterCount { get; set; }
  }

  /// <summary>
  /// The Arithmetic Check callback returns this type
  /// </summary>
  public class ArithCheckResult
  {
    /// <summary>
    /// is true when Name is valid
    /// </summary>
    public bool IsOk { get; set; }
    /// <summary>
    /// The CheckData is used to fetch the value of Name when
    /// necessary.
    /// </summary>
    public object CheckData { get; set; }
  }

  /// <summary>
  /// Arguments passed to the ArithmeticValue callback
  /// </summary>
  public class ArithEvalArgs
  {
    /// <summary>
    /// The 'value' that was returned from the ArithmeticCheck
    /// </summary>
    public object CheckData { get; set; }
    /// <summary>
    /// The parameters object that was set for this check
    /// </summary>
    public object[] Parameters { get; set; }
    /// <summary>
    /// The callbackData passed to Arithmetic.CallbackData
    /// </summary>
    public object CallbackData { get; set; }
  }

  /// <summary>
  /// The result of evaluating a variable's value
  /// </summary>
  public class ArithEvalResult
  {
    /// <summary>
    /// Is true when the value was successfully evaluated
    /// </summary>
    public bool IsOk { get; set; }
    /// <summary>
    /// The variable's value
    /// </summary>
    public object Value { get; set; }
  }

  /// <summary>
  /// Extends the arithmetic interface to include a evaluation method that
  /// points at a dictionary of doubles.
  /// </summary>
  /// <example>
  /// <code>
  /// ArithmeticVariableDictionary context = new ArithmeticVariableDictionary();
  /// context.Add("PI", 3.1415926535);
  /// context.Add("E", 2.7182828284);
  /// </code>
  /// </example>
  public class ArithmeticVariableDictionary : Dictionary<string, object>
  {
    /// <summary>
    /// Accepts a name only when it is used without parameters and is a key here, so "PI(2)" is
    /// rejected even when PI is stored; the lookup ignores case because of the comparer set in the
    /// constructor.
    /// </summary>
    private ArithCheckResult ArithmeticCheck(ArithCheckArgs args)
    {
      // The name itself is handed back as CheckData so that ArithmeticValue can look it up again
      // at evaluation time rather than at parse time.
      return new ArithCheckResult
      {
        IsOk = args.ParameterCount == 0 && this.ContainsKey(args.Name),
        CheckData = args.Name
      };
    }

    /// <summary>
    /// Runs at evaluation time, so a key removed after parsing gives IsOk false and value null; a
    /// value changed after parsing is picked up on the next Evaluate.
    /// </summary>
    private ArithEvalResult ArithmeticValue(ArithEvalArgs args)
    {
      object value;
      // The cast relies on CheckData always being the string set by ArithmeticCheck; pairing this
      // with a different OnCheck that returns non-string data would throw here.
      return new ArithEvalResult { IsOk = this.TryGetValue((string)args.CheckData, out value), Value = value };
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    public ArithmeticVariableDictionary()
      : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// Connects this dictionary to the arithmetic evaluator
    /// </summary>
    /// <param name="evaluator">The evaluator instance to connect to</param>
    public void Connect(Arithmetic evaluator)
    {
      // Replaces any callbacks already set on the evaluator. This must happen before Set, because
      // the parser takes the callbacks when it is constructed.
      evaluator.OnCheck = ArithmeticCheck;
      evaluator.OnValue = ArithmeticValue;
    }

    /// <summary>
    /// Adds a variable value of type double to this dictionary
    /// </summary>
    /// <param name="key">The name of the variable</param>
    /// <param name="value">The value of the variable</param>
    public void Add(string key, double value)
    {
      // The cast to Object routes the call to the base Dictionary.Add rather than back into this
      // overload; without it the call would recurse. A duplicate key, compared without regard to
      // case, throws ArgumentException.
      this.Add(key, (Object)value);
    }

    /// <summary>
    /// Adds a variable value of type string to this dictionary
    /// </summary>
    /// <param name="key">The name of the variable</param>
    /// <param name="value">The value of the variable</param>
    public void Add(string key, string value)
    {
      // Cast to Object for the same reason as the double overload, so the call reaches the base
      // Add instead of recursing.
      this.Add(key, (Object)value);
    }
  }
}
