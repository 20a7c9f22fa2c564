/*
 * Gives the generic CampoTexto a string type argument under a non-generic class name.
 */
using Microsoft.AspNetCore.Components;
namespace Brimezo.Client.BrimezoBlazor.Componentes.CampoTexto
{
    public class MudTextFieldString : Input.CampoTexto<string>
    {
        public MudTextFieldString()
        {

        }
    }
}
