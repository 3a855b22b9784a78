using System.Windows.Forms;

namespace GalroRa.WinMLib.Controls {
    public class ListViewNoFlickering : ListView {
        public ListViewNoFlickering()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Without this style OnNotifyMessage is never called, so the filter below would not
            // run.
            this.SetStyle(ControlStyles.EnableNotifyMessage, true);
        }
        protected override void OnNotifyMessage(Message m)
        {
            // eliminate the flicker caused by background erasing in Windows Forms ListView control
            if (m.Msg != 0x14) base.OnNotifyMessage(m);
        }
    }
}
