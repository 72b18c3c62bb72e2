/*
 * Holds text to be shown on the user interface, plus a flag asking for a more subtle display.
 * Nothing here validates the text or renders it.
 */
namespace ValmeTec.Logic {
    /// <summary>
    /// A message to be displayed on the user interface.
    /// </summary>
    public class UserInformationMessage {
        private bool subtle;
        private string message;

        /// <summary>
        /// Gets or sets if the content should be displayed more subtle.
        /// </summary>
        public bool Subtle { get { return subtle; } set { subtle = value; } }

        /// <summary>
        /// Gets or sets the message text.
        /// </summary>
        public string MessageText { get { return message; } set { message = value; } }
    }
}
