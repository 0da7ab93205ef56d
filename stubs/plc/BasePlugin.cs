// Stand-in for the host's plc.BasePlugin: what the host calls on a plug-in, and how a plug-in asks to be shown.
namespace plc
{
    public abstract class BasePlugin
    {
        public abstract PluginUC GetPluginUserControl();

        public abstract void Notify(int typeVal, object[] paramArray);

        public abstract void NotifySpecific(int typeVal, object[] paramArray);

        public void ShowPluginWindow()
        {
            API.ShowPluginWindow?.Invoke();
        }
    }
}
