// Module imported by the monthly expenses page (GastosMensuales): its <dialog> and file downloads.

export function openDialog(dialogo) {
    if (dialogo && !dialogo.open) {
        dialogo.showModal();
    }
}

export function closeDialog() {
    document.querySelectorAll("dialog[open]").forEach(d => d.close());
}

// contenido arrives as a byte array (Uint8Array) or base64 text.
export function download(nombre, tipo, contenido) {
    const bytes = typeof contenido === "string"
        ? Uint8Array.from(atob(contenido), c => c.charCodeAt(0))
        : contenido;
    const url = URL.createObjectURL(new Blob([bytes], { type: tipo }));
    const enlace = document.createElement("a");
    enlace.href = url;
    enlace.download = nombre;
    document.body.appendChild(enlace);
    enlace.click();
    enlace.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}
