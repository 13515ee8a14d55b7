using System.Collections.Generic;

namespace FenvatroUtility.DataBases
{
    /// <summary>
    /// Base of a command pack: the statement text and the named values sent with it as parameters.
    /// </summary>
    public abstract class DataBaseCommandPackBase
    {
        public string CommandBody { get; private set; }
        protected List<DataBaseCommandParameter> CommandParameters { get; } = new List<DataBaseCommandParameter>();

        protected void SetCommandBody(string CommandBody)
        {
            this.CommandBody = CommandBody;
        }
        /// <summary>
        /// Adds a value for the placeholder ParameterName (for example @id) in the statement text.
        /// </summary>
        public void AddParameter(string ParameterName, object ParameterValue)
        {
            CommandParameters.Add(new DataBaseCommandParameter(ParameterName, ParameterValue));
        }
    }

    public class DataBaseCommandParameter
    {
        public string ParameterName { get; }
        public object ParameterValue { get; }

        public DataBaseCommandParameter(string ParameterName, object ParameterValue)
        {
            this.ParameterName = ParameterName;
            this.ParameterValue = ParameterValue;
        }
    }
}
