using System;
using System.Globalization;

namespace EldaTix.Core.Expression.Example
{
    /// <summary>
    /// Evaluates the expression given on the command line; each further NAME=VALUE argument
    /// becomes a variable of the expression.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0 || Array.FindIndex(args, 1, arg => arg.IndexOf('=') < 0) >= 0)
            {
                Console.Error.WriteLine("usage: Example \"EXPRESSION\" [NAME=VALUE ...]");
                return 1;
            }
            var arithmetic = new Arithmetic();
            var variables = new ArithmeticVariableDictionary();
            for (int index = 1; index < args.Length; index++)
            {
                int equals = args[index].IndexOf('=');
                string name = args[index].Substring(0, equals), text = args[index].Substring(equals + 1);
                double number;
                // A value that reads as a number is a double, any other is a string.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    variables.Add(name, number);
                else
                    variables.Add(name, text);
            }
            variables.Connect(arithmetic);
            try
            {
                arithmetic.Set(args[0]);
                Console.WriteLine(arithmetic.EvaluateString());
                return 0;
            }
            catch (ParseException ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.ToString());
            }
            catch (EvaluationException ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.InnerException?.Message);
            }
            return 1;
        }
    }
}
