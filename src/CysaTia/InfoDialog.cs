// Written for its only mention (the type was missing): App.InfoDialog, a static property of this
// type that nothing sets or reads. The smallest class that use needs: a popup showing an
// information text with an Ok button, on the main window's dialog host like the other popups.
namespace CysaTia
{
    public class InfoDialog : Popup
    {
        public InfoDialog(string message)
            : base("Information", message)
        {
        }
    }
}
