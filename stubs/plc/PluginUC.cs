// Stand-in for the host's plc.PluginUC: the control a plug-in hands to the host, with the title the host shows.
using System.Windows.Controls;

namespace plc
{
    public class PluginUC : UserControl
    {
        public string WindowTitle { get; set; }
    }
}
