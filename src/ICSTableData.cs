/*
 * Groups the seven calls the host makes in a run: StartRun, then per iteration StartIteration,
 * WriteTable, CalculateData, ReadTable and EndIteration, then EndRun.
 */
namespace APCSTableData39
{
    // The interface through which the simulation host calls CSTableData.
    public interface ICSTableData
    {
        void StartRun();
        void StartIteration(string fileName, string blockName);
        void EndRun(string runid);
        void EndIteration();
        void WriteTable(string tableName, int numRows, string[] rowHeaders, int numCols, string[] colHeaders, object[] data);
        void ReadTable(string tableName, int numRows, int numCols, ref object[] data);
        void CalculateData();
    }
}
