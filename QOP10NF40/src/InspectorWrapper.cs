/*
 * Wraps an Outlook inspector so its owner learns when it closes. The handler unsubscribes itself
 * before raising Closed, so Closed fires at most once per wrapper.
 */
namespace QOP10NF40
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal delegate void InspectorWrapperClosedEventHandler(InspectorWrapper sender);

    /// <summary>
    /// Raises Closed with itself once its inspector closes.
    /// </summary>
    internal class InspectorWrapper
    {
        public event InspectorWrapperClosedEventHandler Closed;

        public Outlook.Inspector Inspector { get; private set; }

        public InspectorWrapper(Outlook.Inspector inspector)
        {
            Inspector = inspector;
            ((Outlook.InspectorEvents_10_Event)Inspector).Close += Inspector_Close;
        }

        private void Inspector_Close()
        {
            ((Outlook.InspectorEvents_10_Event)Inspector).Close -= Inspector_Close;
            Closed?.Invoke(this);
        }
    }
}
