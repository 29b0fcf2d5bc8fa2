/*
 * Carries a dialog's title, button caption and edit-mode flag.
 */
namespace CysaTia
{
    public class DialogData
    {
        public string Titel { get; set; }
        public string ButtonText { get; set; }
        public bool IsEditMode { get; set; }
    }
}
