using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.Shared.templatesistema
{
    public partial class Footer : ComponentBase
    {

    }
}
