namespace BuildVirtualizer.ReservationManager {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ReservationManager.ReservationManager")]
    public interface ReservationManager {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ReservationManager/Reserve", ReplyAction="http://tempuri.org/ReservationManager/ReserveResponse")]
        string Reserve(string buildMachine);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ReservationManager/Inquire", ReplyAction="http://tempuri.org/ReservationManager/InquireResponse")]
        BuildVirtualizer.ReservationManager.ReservationStatus Inquire(string ticket);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ReservationManager/Release", ReplyAction="http://tempuri.org/ReservationManager/ReleaseResponse")]
        void Release(string ticket);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ReservationStatus", Namespace="http://schemas.datacontract.org/2004/07/BuildVirtualizerProxy")]
    public enum ReservationStatus : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Queued = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ready = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Released = 3,
    }
}
