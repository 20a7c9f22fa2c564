/*
 * How a modal ended: with data (Ok) or cancelled, as handed to IModalService.OnClose handlers.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Modal
{
    public class ModalResult
    {
        public object Data { get; }
        public bool Cancelled { get; }

        protected ModalResult(object data, bool cancelled)
        {
            Data = data;
            Cancelled = cancelled;
        }

        public static ModalResult Ok(object data) => new ModalResult(data, false);

        public static ModalResult Cancel() => new ModalResult(null, true);
    }
}
