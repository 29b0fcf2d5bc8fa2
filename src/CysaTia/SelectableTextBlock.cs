/*
 * Lets the user select text in a TextBlock by dragging the mouse. Mouse down records the start
 * position and captures the mouse. Moves while captured paint the start-to-pointer range in the
 * accent color. Mouse up copies the text of that range to the clipboard.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace CysaTia
{
    public class SelectableTextBlock : TextBlock
    {
        TextPointer StartSelectPosition;
        TextPointer EndSelectPosition;
        public string SelectedText = "";

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            TextRange tr = new TextRange(this.ContentStart, this.ContentEnd);
            // Removes the highlight of any earlier selection by giving all text the control's own
            // background.
            tr.ApplyPropertyValue(TextElement.BackgroundProperty, this.Background);

            System.Windows.Point ptClickPoint = e.GetPosition(this);
            // Passing true makes this return the nearest text position even when the click is not
            // over text.
            StartSelectPosition = this.GetPositionFromPoint(ptClickPoint, true);

            // Mouse capture sends moves and the release to this control even when the pointer
            // leaves it.
            this.CaptureMouse();
        }



        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            this.ReleaseMouseCapture();
            // Ends without copying when no start position was recorded.
            if (StartSelectPosition == null)
                return;

            System.Windows.Point ptClickPoint = e.GetPosition(this);
            EndSelectPosition = this.GetPositionFromPoint(ptClickPoint, true);

            TextRange txtRange = new TextRange(StartSelectPosition, EndSelectPosition);
            SelectedText = txtRange.Text;
            ClipboardHelper.SetText(SelectedText);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!this.IsMouseCaptured)
                return;

            System.Windows.Point ptClickPoint = e.GetPosition(this);
            this.EndSelectPosition = this.GetPositionFromPoint(ptClickPoint, true);

            // The text outside the start-to-pointer range goes back to the normal background, so a
            // selection that shrinks leaves no highlight behind.
            TextRange tr = new TextRange(this.EndSelectPosition, this.ContentEnd);
            tr.ApplyPropertyValue(TextElement.BackgroundProperty, this.Background);

            tr = new TextRange(this.ContentStart, this.StartSelectPosition);
            tr.ApplyPropertyValue(TextElement.BackgroundProperty, this.Background);


            tr = new TextRange(this.StartSelectPosition, this.EndSelectPosition);
            tr.ApplyPropertyValue(TextElement.BackgroundProperty, UIStyles.AccentColor);
        }
    }
}
