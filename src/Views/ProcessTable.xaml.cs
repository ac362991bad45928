/*
 * A process grid control that flips a record's pick flag when its check box is pressed.
 */
namespace SysSignInspectorPro.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Control = System.Windows.Controls.Control;
    using Application = System.Windows.Application;
    using UserControl = System.Windows.Controls.UserControl;
    using CheckBox = System.Windows.Controls.CheckBox;
    using SysSignInspectorPro.Models;
    using SysSignInspectorPro.ViewModels;
    using SysSignInspectorPro.Services;
    using System.Linq;

    public partial class ProcessTable : UserControl
    {
        public ProcessTable()
        {
            InitializeComponent();
        }

        private void OnPickCheckBoxClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is CheckBox cb && cb.DataContext is ProcessRecord record)
            {
                // Toggled from the preview mouse-down on the box itself.
                record.PickSelected = !record.PickSelected;
                // The toggle happens in the record itself. Marking the event handled stops the
                // mouse-down from reaching the check box's own click handling, which could flip
                // the state a second time.
                e.Handled = true;
            }
        }
    }
}
