/*
 * Code-behind for the toolbox view, which only loads its markup.
 */
using System.Windows.Controls;

namespace BBTT.Views;

public partial class ToolboxView : UserControl
{
    public ToolboxView() => InitializeComponent();
}
