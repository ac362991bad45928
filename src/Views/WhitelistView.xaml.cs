/*
 * Code-behind with no logic beyond loading the control's markup.
 */
using System.Windows.Controls;

namespace SysSignInspectorPro.Views;

public partial class WhitelistView : UserControl
{
    public WhitelistView()
    {
        InitializeComponent();
    }
}
