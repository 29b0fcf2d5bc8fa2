/*
 * Builds the bindable list of main tabs, with one TabItem for each MainTabs enum value.
 */
using System;
using System.Collections.ObjectModel;

namespace CysaTia
{
    public class ViewMainTabs
    {
        public ObservableCollection<TabItem> MainTabs { get; set; }

        public ViewMainTabs()
        {
            MainTabs = new ObservableCollection<TabItem>();
            // Enum.GetValues orders values by their underlying number, so tab order follows the
            // enum's numbers; header and image come from the value's GetDescription and GetImage.
            foreach (MainTabs mainTabs in Enum.GetValues(typeof(MainTabs)))
            {
                this.MainTabs.Add(new TabItem { Header = mainTabs.GetDescription(), Tab = mainTabs, ImagePath = mainTabs.GetImage() });
            }
        }
    }

    public class TabItem
    {
        public string Header { get; set; }
        public string ImagePath { get; set; }
        public MainTabs Tab { get; set; }
    }
}
