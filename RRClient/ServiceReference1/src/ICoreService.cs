namespace RRClient.ServiceReference1 {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.ICoreService")]
    public interface ICoreService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetToken", ReplyAction="http://tempuri.org/ICoreService/GetTokenResponse")]
        string GetToken(string userName, string password, string special);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetTokenExpiried", ReplyAction="http://tempuri.org/ICoreService/GetTokenExpiriedResponse")]
        System.Nullable<System.DateTime> GetTokenExpiried(string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/DestroyToken", ReplyAction="http://tempuri.org/ICoreService/DestroyTokenResponse")]
        bool DestroyToken(string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/CreateChat", ReplyAction="http://tempuri.org/ICoreService/CreateChatResponse")]
        string CreateChat(string special);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/AddChatMessage", ReplyAction="http://tempuri.org/ICoreService/AddChatMessageResponse")]
        bool AddChatMessage(string token, string message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/FindOrExistStranger", ReplyAction="http://tempuri.org/ICoreService/FindOrExistStrangerResponse")]
        bool FindOrExistStranger(string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetLastNews", ReplyAction="http://tempuri.org/ICoreService/GetLastNewsResponse")]
        Core.News[] GetLastNews();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/UpdateChatSession", ReplyAction="http://tempuri.org/ICoreService/UpdateChatSessionResponse")]
        int UpdateChatSession(string token, bool IsConnected);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetChatMessages", ReplyAction="http://tempuri.org/ICoreService/GetChatMessagesResponse")]
        Core.ChatMessages[] GetChatMessages(string token, int afterId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetChatIds", ReplyAction="http://tempuri.org/ICoreService/GetChatIdsResponse")]
        int[] GetChatIds(string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/FindRequest", ReplyAction="http://tempuri.org/ICoreService/FindRequestResponse")]
        Core.DataRequestWithUserName[] FindRequest(string token, string request, int offset, int count);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetRandomRequests", ReplyAction="http://tempuri.org/ICoreService/GetRandomRequestsResponse")]
        Core.DataRequestWithUserName[] GetRandomRequests(string token, int count);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetCurrentVersion", ReplyAction="http://tempuri.org/ICoreService/GetCurrentVersionResponse")]
        string GetCurrentVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetFilesForDownload", ReplyAction="http://tempuri.org/ICoreService/GetFilesForDownloadResponse")]
        string[] GetFilesForDownload();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetUpdatedFile", ReplyAction="http://tempuri.org/ICoreService/GetUpdatedFileResponse")]
        byte[] GetUpdatedFile(string FileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetAutoupdaterCurrentVersion", ReplyAction="http://tempuri.org/ICoreService/GetAutoupdaterCurrentVersionResponse")]
        int GetAutoupdaterCurrentVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICoreService/GetClientCurrentVersion", ReplyAction="http://tempuri.org/ICoreService/GetClientCurrentVersionResponse")]
        int GetClientCurrentVersion();
    }
}
