namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// NotConnected is the ClientId while no client is connected: negative, so it is never a client
    /// id (0-127), and apart from RP1210ReturnStatus.ErrLoadingLibrary.
    /// </summary>
    public enum RP1210ApiConstants : short
    {
        NotConnected = -2
    }
}
