// Stand-in for the address engine's status types (server, process and field status).
namespace com.loqate
{
    /// <summary>State of an engine server after init.</summary>
    public enum serverStatus
    {
        SERVER_OK,
        SERVER_UNINITIALIZED,
        SERVER_ERROR
    }

    /// <summary>
    /// Outcome of one process call. Callers compare it with the named values (PROCESS_OK, ...)
    /// and also read its text, which is the short status name (psOK, psException, ...).
    /// </summary>
    public sealed class processStatus
    {
        public static readonly processStatus PROCESS_OK = new processStatus("psOK");
        public static readonly processStatus PROCESS_EXCEPTION = new processStatus("psException");
        public static readonly processStatus PROCESS_INVALID_INPUT_RECORD = new processStatus("psInvalidInputRecord");
        public static readonly processStatus PROCESS_SERVER_UNINITIALIZED = new processStatus("psServerUninitialized");

        private readonly string m_name;

        private processStatus(string name)
        {
            m_name = name;
        }

        public override string ToString()
        {
            return m_name;
        }
    }

    /// <summary>How an output field relates to the input field of the same name.</summary>
    public enum fieldStatus
    {
        fsAdded,
        fsEmpty,
        fsIdentifiedAlias,
        fsIdentifiedContext,
        fsIdentifiedNoChange,
        fsNotApplicable,
        fsUnrecognized,
        fsVerifiedAliasChange,
        fsVerifiedLargeChange,
        fsVerifiedNoChange,
        fsVerifiedSmallChange
    }
}
