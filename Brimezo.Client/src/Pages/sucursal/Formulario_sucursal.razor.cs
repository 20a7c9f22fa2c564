/*
 * Holds the state and handlers behind the Blazor page at /formulario-sucursal, serving a set of
 * demo controls: a password box switched between masked and plain text, a language list, a Select2
 * list bound to an EditContext, a selectable pet table with a multi-selector, and a modal flag.
 * Blazor calls OnInitialized before OnInitializedAsync, so pet options are built before the
 * languages are added. The Select2 data and the EditContext only exist after the first render,
 * which then asks for another render to show them. Pet selection lives as a "selected" string in
 * each pet's Class, which showSelected later reads.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

using NEvaldas.Blazor.Select2;

using Brimezo.Client.Pages.sucursal;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Toast;
using Brimezo.Client.BrimezoBlazor.Enum;

using static Brimezo.Client.BrimezoBlazor.Componentes.Card.CardCabeceraAcciones;

namespace Brimezo.Client.Pages.sucursal;
[Route("/formulario-sucursal")]
public partial class Formulario_sucursal : ComponentBase
{
    [Inject]
    private ToastService toastService { get; set; }

    [Inject]
    private IModalService modal { get; set; }

    public DateTime d1 { get; set; } = DateTime.Now;
    public DateTime? d2 { get; set; } = DateTime.Now;

    /// <summary>
    /// Keeps isProcessing true for the 1000 ms wait; the finally block clears it even if the await
    /// throws, so the flag cannot stay stuck at true.
    /// </summary>
    protected async Task ProcessAsync()
    {
        isProcessing = true;
        try
        {
            await Task.Delay(1000);
        }
        finally
        {
            isProcessing = false;
        }
    }

    public string Password { get; set; } = "superstrong123";
    /// <summary>
    /// PasswordInput and PasswordInputIcon must stay paired: masked with the locked icon, plain
    /// text with the unlocked one; ButtonTestclick always changes both together.
    /// </summary>
    private InputType PasswordInput = InputType.Password;
    private string PasswordInputIcon = "oi oi-lock-locked";
    public List<string> Lenguajes { get; set; } = new List<string>();
    public bool Label_Switch1 { get; set; }

    public string SelectedOption { get; set; }

    /// <summary>
    /// Clears SelectedOption to null so no option is held.
    /// </summary>
    private void Reset()
    {
        SelectedOption = null;
    }
    public string TextValue { get; set; }


    private bool isProcessing;
    private BrimezoBlazor.Componentes.Chips.Chips[] selected;
    private bool isShow;

    /// <summary>
    /// Each call flips isShow: from false it shows the text with the unlocked icon, and from true
    /// it masks it again with the locked icon; the early return keeps the two branches from both
    /// running.
    /// </summary>
    private void ButtonTestclick()
    {
        if (isShow)
        {
            isShow = false;
            PasswordInputIcon = "oi oi-lock-locked";
            PasswordInput = InputType.Password;
            return;
        }
        isShow = true;
        PasswordInputIcon = "oi oi-lock-unlocked";
        PasswordInput = InputType.Text;
    }

    private void OnSelected(string selection)
    {

    }

    /// <summary>
    /// Adds three entries on each initialisation; the list is never cleared here.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Lenguajes.Add(".Net");
        Lenguajes.Add("Php");
        Lenguajes.Add("Java");
        return base.OnInitializedAsync();
    }

    private void ShowModal()
    {
        // Opens the Prueba component through the injected modal service.
        modal.Show<Prueba>();
    }

    /// <summary>
    /// Stays null until the first OnAfterRender builds it.
    /// </summary>
    private EditContext EditContext { get; set; }
    private Select2<SomeInnerObject> ProvidedSelect2Ref { get; set; }
    private List<SomeInnerObject> InnerObjectList { get; set; }
    private string ValueSelected { get; set; }

    public class SomeObject
    {
        public string SomeName { get; set; }
        public SomeInnerObject Inner { get; set; }
    }
    public class SomeInnerObject
    {
        public string InnerName { get; set; }
    }

    private List<string> SimpleStringList { get; set; } = new();
    private SomeInnerObject FooObject = new() { InnerName = "Inner Foo" };
    public SomeObject FakeObject { get; set; } = new() { SomeName = "Name" };

    /// <summary>
    /// Runs after every render, but the data is only built when firstRender is true. Changes made
    /// here are not drawn on their own, so the closing StateHasChanged triggers a second render,
    /// and firstRender is false then, which keeps the lists from filling twice.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            SimpleStringList.Add("Foo");
            SimpleStringList.Add("Bar");
            SimpleStringList.Add("Baz");
            // Ends with FooObject, "Inner bar", then "Inner bar0" to "Inner bar99": 102 items in
            // all.
            InnerObjectList = new()
            {
                FooObject,
                new()
                {
                    InnerName = "Inner bar"
                }
            };
            for (int i = 0; i < 100; i++)
            {
                InnerObjectList.Add(
                    new()
                    {
                        InnerName = $"Inner bar{i}"
                    });
            }

            // Wraps FakeObject so edits and validation messages are tracked against it; the
            // data-annotation hookup makes validation follow any attributes on the model.
            EditContext = new(FakeObject);
            EditContext.AddDataAnnotationsValidation();
            StateHasChanged();
        }
    }

    public class Pet
    {
        public int PetId { get; set; }
        public string Name { get; set; }
        public string Class { get; set; }
    }

    public List<Pet> SelectedPets { get; set; } = new List<Pet>();

    /// <summary>
    /// Both lists hold SelectorMultipleModel options built in OnInitialized, not pets themselves.
    /// </summary>
    private List<SelectorMultipleModel> Selected = new List<SelectorMultipleModel>();
    private List<SelectorMultipleModel> NotSelected = new List<SelectorMultipleModel>();

    /// <summary>
    /// SelectedPets starts empty, so Selected is empty and NotSelected gets all 54 pets, for
    /// example PetId 3 becomes Value "3", Label "K-9". Names repeat every three ids, so only Value
    /// tells options apart.
    /// </summary>
    protected override void OnInitialized()
    {
        Selected = SelectedPets.Select(x => new SelectorMultipleModel(llave: x.PetId.ToString(), valor: x.Name)).ToList();
        NotSelected = pets.Select(x => new SelectorMultipleModel(llave: x.PetId.ToString(), valor: x.Name)).ToList();
    }

    private List<string> events = new List<string>();

    /// <summary>
    /// 54 pets cycling through three names; Class stays null until SelectItems sets it.
    /// </summary>
    public List<Pet> pets = new List<Pet> { 
        new Pet() { PetId = 1, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 2, Name="Salem Saberhagen" },
    new Pet() { PetId = 3, Name="K-9" },
    new Pet() { PetId = 4, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 5, Name="Salem Saberhagen" },
    new Pet() { PetId = 6, Name="K-9" },
    new Pet() { PetId = 7, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 8, Name="Salem Saberhagen" },
    new Pet() { PetId = 9, Name="K-9" },
    new Pet() { PetId = 10, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 11, Name="Salem Saberhagen" },
    new Pet() { PetId = 12, Name="K-9" },
    new Pet() { PetId = 13, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 14, Name="Salem Saberhagen" },
    new Pet() { PetId = 15, Name="K-9" },
    new Pet() { PetId = 16, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 17, Name="Salem Saberhagen" },
    new Pet() { PetId = 18, Name="K-9" },
    new Pet() { PetId = 19, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 20, Name="Salem Saberhagen" },
    new Pet() { PetId = 21, Name="K-9" },
    new Pet() { PetId = 22, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 23, Name="Salem Saberhagen" },
    new Pet() { PetId = 24, Name="K-9" },
    new Pet() { PetId = 25, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 26, Name="Salem Saberhagen" },
    new Pet() { PetId = 27, Name="K-9" },
    new Pet() { PetId = 28, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 29, Name="Salem Saberhagen" },
    new Pet() { PetId = 30, Name="K-9" },
    new Pet() { PetId = 31, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 32, Name="Salem Saberhagen" },
    new Pet() { PetId = 33, Name="K-9" },
    new Pet() { PetId = 34, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 35, Name="Salem Saberhagen" },
    new Pet() { PetId = 36, Name="K-9" },
    new Pet() { PetId = 37, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 38, Name="Salem Saberhagen" },
    new Pet() { PetId = 39, Name="K-9" },
    new Pet() { PetId = 40, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 41, Name="Salem Saberhagen" },
    new Pet() { PetId = 42, Name="K-9" },
    new Pet() { PetId = 43, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 44, Name="Salem Saberhagen" },
    new Pet() { PetId = 45, Name="K-9" },
    new Pet() { PetId = 46, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 47, Name="Salem Saberhagen" },
    new Pet() { PetId = 48, Name="K-9" },
    new Pet() { PetId = 49, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 50, Name="Salem Saberhagen" },
    new Pet() { PetId = 51, Name="K-9" },
    new Pet() { PetId = 52, Name="Mr. Bigglesworth" },
    new Pet() { PetId = 53, Name="Salem Saberhagen" },
    new Pet() { PetId = 54, Name="K-9" } };

    /// <summary>
    /// petId must match an existing pet, because Find yields null when none matches. With toggle
    /// true only the clicked pet flips, which allows several selections. With toggle false every
    /// pet is cleared first, so exactly one stays selected.
    /// </summary>
    private void SelectItems(int petId, bool toggle)
    {
        var result = pets.Find(x => x.PetId == petId);
        if (toggle)
        {
            // A pet whose Class is still null fails this test, so its first toggle marks it
            // "selected".
            if (result.Class == "selected")
            {
                result.Class = "";
            }
            else {
                result.Class = "selected";
            }
        }
        else
        {
            foreach (var pet in pets)
            {
                pet.Class = "";
            }
            result.Class = "selected";
        }
    }

    /// <summary>
    /// Adds one line to events per pet whose Class contains "selected"; the null check covers pets
    /// never touched. events is never cleared, so a second call logs the same pets again.
    /// </summary>
    private void showSelected()
    {
        foreach (var pet in pets)
        {
            if (pet.Class != null && pet.Class.Contains("selected"))
            {
                events.Add($"'{pet.Name}' selected. " + $"With value: '{pet.Name}'");
            }
        }
    }

    /// <summary>
    /// True while the modal content should be visible; OpenModal and CloseModal are the only code
    /// shown that changes it.
    /// </summary>
    public bool VerModal { get; set; }

    private void OpenModal()
    {
        // StateHasChanged asks for a render so the new flag value is drawn.
        VerModal = true;
        StateHasChanged();
    }

    //While using ModalContent
    private async Task CloseModal()
    {
        // Setting the flag back to false and asking for a render hides the modal content again.
        VerModal = false;
        StateHasChanged();
    }
}
