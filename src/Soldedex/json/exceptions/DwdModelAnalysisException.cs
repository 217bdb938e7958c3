using System;

namespace Soldedex.json.exceptions
{
    /// <summary>
    /// The tokens can't be read as the target type.
    /// </summary>
    public class DwdModelAnalysisException : Exception
    {
        public DwdModelAnalysisException(Type targetType, string message)
            : base(string.Format("{0}: {1}", targetType, message))
        {
        }
    }
}
