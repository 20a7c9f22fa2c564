/*
 * One entry of a SelectorMultiple: its key (Llave, the record id as text) and the text shown
 * (Valor).
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple
{
    public class SelectorMultipleModel
    {
        public SelectorMultipleModel(string llave, string valor)
        {
            Llave = llave;
            Valor = valor;
        }

        public string Llave { get; set; }
        public string Valor { get; set; }
    }
}
