namespace ScriptEngine.Attributes
{ 
    /// <summary>
    /// Interface parameter's validators, that return string with error, if validation logic is failed
    /// </summary>
    public interface IParameterValidator
    {
        /// <summary>
        /// Validate parameters.
        /// </summary>
        /// <param name="parsedValue">Parsed arguments for script command, ready for validation.</param>
        /// <returns>Validated parameters.</returns>
        string Validate(object parsedValue);
    }
}
