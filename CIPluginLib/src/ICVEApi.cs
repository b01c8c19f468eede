namespace CIPluginLib
{
    public interface ICVEApi
    {
        /// <summary>
        /// CVEApi returns null when the native plugin cannot be loaded.
        /// </summary>
        ICVEHandle Load();
    }
}
