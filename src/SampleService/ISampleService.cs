/*
 * Declares the WCF operations of the matching service. Every operation except GetCommonName takes
 * a hash that is checked against tableName, and the lowercased tableName selects a loaded engine.
 * Init must succeed before matches, edits or threshold changes can find that engine.
 */
namespace SampleServiceNamespace
{
    [System.ServiceModel.ServiceContract]
    public interface ISampleService
    {
        [System.ServiceModel.OperationContract]
        string[] GetMatches(string hash, string tableName, string[] values, int records);

        [System.ServiceModel.OperationContract]
        string[] GetMatchingFields(string hash, string tableName);

        [System.ServiceModel.OperationContract]
        bool Init(string hash, string tableName, bool useLog = false, bool doTransformation = false);

        [System.ServiceModel.OperationContract]
        bool IsRunning(string hash, string tableName);

        [System.ServiceModel.OperationContract]
        bool Unload(string hash, string tableName);

        /// <summary>
        /// inserted returns the read-back rows flattened: column count, column names, then cell
        /// values row by row.
        /// </summary>
        [System.ServiceModel.OperationContract]
        bool InsertRecord(string hash, string tableName, string[] fields, string[] values, out string[] inserted, out string error);

        [System.ServiceModel.OperationContract]
        bool UpdateRecord(string hash, string tableName, string[] values, string id, out string error);

        [System.ServiceModel.OperationContract]
        bool DeleteRecord(string hash, string tableName, string id, out string error);

        [System.ServiceModel.OperationContract]
        string GetCommonName(string firstname);

        [System.ServiceModel.OperationContract]
        bool ChangeThresholds(string hash, string tableName, int high, int low, out string error);
    }
}
