/*
 * Exposes the panel's protected BringIndexIntoView so outside code can scroll an item index into
 * view.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalnoLia.Styles
{
    public class MyVirtualizingStackPanel : VirtualizingStackPanel
    {
        public void BringIntoView(int index)
        {
            // Public wrapper around the inherited BringIndexIntoView method.
            // This is required to make it public.
            this.BringIndexIntoView(index);
        }
    }

}
