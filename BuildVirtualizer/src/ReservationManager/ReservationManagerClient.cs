namespace BuildVirtualizer.ReservationManager {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class ReservationManagerClient : System.ServiceModel.ClientBase<BuildVirtualizer.ReservationManager.ReservationManager>, BuildVirtualizer.ReservationManager.ReservationManager {
        
        public ReservationManagerClient() {
        }
        
        public ReservationManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ReservationManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ReservationManagerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ReservationManagerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string Reserve(string buildMachine) {
            return base.Channel.Reserve(buildMachine);
        }
        
        public BuildVirtualizer.ReservationManager.ReservationStatus Inquire(string ticket) {
            return base.Channel.Inquire(ticket);
        }
        
        public void Release(string ticket) {
            base.Channel.Release(ticket);
        }
    }
}
