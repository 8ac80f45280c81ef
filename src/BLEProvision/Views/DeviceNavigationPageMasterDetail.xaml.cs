/*
 * Declares a menu entry type and the master-detail page, whose layout is compiled from XAML and
 * loaded when the page is built.
 */
using BLEProvision.Views;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BLEProvision
{
    /// <summary>
    /// Plain data holder whose TargetType stores a Type rather than a page instance.
    /// </summary>
    public class DeviceNavigationPageMenuItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public Type TargetType { get; set; }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceNavigationPageMasterDetail : MasterDetailPage
    {
        public DeviceNavigationPageMasterDetail()
        {
            InitializeComponent();
        }
    }
}
