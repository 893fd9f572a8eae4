namespace GalreRo.RemoteCoreSDK.Viewer.Input
{
    /// <summary>
    ///     The namespace contains service functions for the resolution of the remote keyboard problems.
    /// </summary>
    internal class NamespaceDoc
    {
        #region Constructors
        /// <summary>
        /// Holds the namespace summary only.
        /// </summary>
        public NamespaceDoc()
        {

        }
        #endregion
    }
}
