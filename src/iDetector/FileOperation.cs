namespace iDetector
{
    /// <summary>
    /// File helper that CtrImagePresent keeps for saving; the saving itself goes through FileSave.
    /// </summary>
    public class FileOperation
    {
    }
}
