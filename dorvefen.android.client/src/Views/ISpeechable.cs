/*
 * Declares one member that starts speech recognition for an EditText, with an optional extra
 * message.
 */
using Android.Widget;

namespace dorvefen.android.client.Views
{
    interface ISpeechable
    {
        void StartSpeechRecognizer(EditText editText, string extraMessage = null);
    }
}
