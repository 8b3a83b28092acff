namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// DNS フィルタ (DoH) の状態。
    /// The service reports its values by name over the DoH status pipe; the client maps them to
    /// its own values (NotSet … Running) for the home screen.
    /// </summary>
    public enum DohStatus
    {
        // client side
        NotSet,
        KanjaDoh,
        AgDoh,
        Error,
        Query,
        Off,
        BackendUnavailable,
        Running,

        // service side
        Ready,
        Active,
        InvalidRemoteAddress,
        InvalidNic,
        NotConnected,
        TmpDisabled,
        Terminated,
        ByOtherClient,
        ReactivateRequired,
        ServiceUnavailable,
        DoHTemporaryDisabledOnCloud,
        DohServiceDownOnOtherDevice,
        FeatureDisabled,
        ActiveNicNotFound,
        DohSuspended,
        DnsSecurityDisabled,
        DnsSettingInvalid,
        OutOfService,
    }
}
