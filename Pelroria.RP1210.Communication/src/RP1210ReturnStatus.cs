namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Return values of RP1210Impl itself, beside the vendor's RP1210ErrorCodes. ErrLoadingLibrary is
    /// negative, so it is never read as a client id.
    /// </summary>
    public enum RP1210ReturnStatus : short
    {
        ErrLoadingLibrary = -1,
        ErrAlreadyConnected = RP1210ErrorCodes.ClientAlreadyConnected
    }
}
