namespace AzureServiceBusShared
{
    /// <summary>
    /// Archive record sent by a zenon runtime as the body of a Service Bus message
    /// </summary>
    public class ArchiveMessage
    {
        /// <summary>
        /// The tests send "PROJECT" and "ARCHIVE" here and read the rows from table
        /// PROJECT_ARCHIVE.
        /// </summary>
        public string strArvProject;
        public string strArvName;
        public string strVarProject;
        public string strValue;
        public int nVarID;
        public int nCalc;
        public int nTime_s;
        public int nTime_milli;
        public int nStatus;
        public double fValue;
        public bool bValueIsString;
    }
}
