using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.Pages.inventario
{
	public partial class Inventario : ComponentBase
	{
	}
}
