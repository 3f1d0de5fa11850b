// GARTATRO.CadEx.Exception: failure responses handed to import callers, built from SDK
// exceptions, and the reader error for a reader the SDK could not create.
using System.Text;

namespace GARTATRO.CadEx.Exception
{
    /// <summary>A failure message with optional extra lines.</summary>
    public class ExceptionResponse
    {
        private readonly StringBuilder m_infos = new StringBuilder();

        public ExceptionResponse(string p_message) { Message = p_message; }

        public string Message { get; }
        public string AdditionalInfos => m_infos.ToString();

        public void AddInformation(string p_information)
        {
            if (string.IsNullOrEmpty(p_information)) return;
            if (m_infos.Length > 0) m_infos.AppendLine();
            m_infos.Append(p_information);
        }
    }

    public static class ExceptionHandler
    {
        private static bool s_detailed;

        /// <summary>Responses then also carry the exception's type and stack trace.</summary>
        public static void EnableExceptions(bool p_enabled) { s_detailed = p_enabled; }

        public static ExceptionResponse CreateResponse(cadex.Base_Exception p_exception)
        {
            var l_response = new ExceptionResponse(p_exception.Message);
            if (s_detailed)
            {
                l_response.AddInformation(p_exception.GetType().FullName);
                l_response.AddInformation(p_exception.StackTrace);
            }
            return l_response;
        }
    }

    /// <summary>The SDK returned no reader object for a format.</summary>
    public class BaseError_ReaderNullPointer : cadex.Base_Exception
    {
        public BaseError_ReaderNullPointer(cadex.Base_UTF16String p_message, string p_format)
            : base($"{p_format} reader: {p_message}") { }
    }
}
