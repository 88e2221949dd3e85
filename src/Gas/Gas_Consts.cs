namespace PELBETOR.Gas {
    public enum v_GasFolder
    {
        HosAllReferencesDll, ApplicationExe, HosApplication
    }

    /// <summary>
    /// Các hàm gas_xxxxxx, script trong csdl
    /// </summary>
    public enum v_Gasscript
    {
        Get_ApplicationExe_FilesByName,
        GetListFileInFolder,
        GetLinkByMethod,
        GetFileInFolder,
        GetAllFilesOnDrive,
        GetFileById,
        GetDescriptionFolder,
        SetDescriptionByAllFilesInFolder,
        GetListFolderInDrive,
        CreateTextFileInFolder,
        Runcode_doPost,
        UploadFileInFolder
    }

    /// <summary>
    /// Các loại log theo thang bậc cần lưu
    /// </summary>
    public enum v_NameLog
    {
        LogRun, LogInfo, LogException
    }

    /// <summary>
    /// Tên các kho cần dùng trong csdl
    /// </summary>
    public enum v_PGDatabase { MainDb, AppDb, NoneDb }
}
