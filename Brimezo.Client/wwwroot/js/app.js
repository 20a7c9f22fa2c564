// Functions that the Blazor code calls through IJSRuntime by global name.

// Alert box shown by IMostrarMensaje (MostrarMensajes.cs): title, text, type (success, error ...)
// and an optional detail that the user can expand.
function MostrarAlerta(titulo, mensaje, tipo, detalle) {
    const contenedor = document.getElementById("alerta-contenedor");
    const alerta = document.createElement("div");
    alerta.className = "alerta-app alerta-" + (tipo || "info");
    alerta.setAttribute("role", "alert");
    const cerrar = document.createElement("button");
    cerrar.type = "button";
    cerrar.className = "alerta-cerrar";
    cerrar.textContent = "×";
    cerrar.onclick = () => alerta.remove();
    const encabezado = document.createElement("strong");
    encabezado.textContent = titulo;
    const texto = document.createElement("p");
    texto.textContent = mensaje;
    alerta.append(cerrar, encabezado, texto);
    if (detalle) {
        const detalles = document.createElement("details");
        const resumen = document.createElement("summary");
        resumen.textContent = "Detalle";
        const pre = document.createElement("pre");
        pre.textContent = detalle;
        detalles.append(resumen, pre);
        alerta.append(detalles);
    }
    contenedor.append(alerta);
    if (tipo === "success") {
        setTimeout(() => alerta.remove(), 4000);
    }
}

// Confirmation dialog behind the Confirm extension (IJSRuntimeExtensionMethods.cs); resolves
// true when the user accepts.
function CustomConfirm(titulo, mensaje, tipo) {
    return new Promise(resolver => {
        const fondo = document.createElement("div");
        fondo.className = "confirmar-fondo";
        const cuadro = document.createElement("div");
        cuadro.className = "confirmar-cuadro confirmar-" + (tipo || "question");
        cuadro.setAttribute("role", "dialog");
        const encabezado = document.createElement("h5");
        encabezado.textContent = titulo;
        const texto = document.createElement("p");
        texto.textContent = mensaje;
        const aceptar = document.createElement("button");
        aceptar.type = "button";
        aceptar.className = "btn btn-primary";
        aceptar.textContent = "Aceptar";
        const cancelar = document.createElement("button");
        cancelar.type = "button";
        cancelar.className = "btn btn-secondary";
        cancelar.textContent = "Cancelar";
        const terminar = respuesta => { fondo.remove(); resolver(respuesta); };
        aceptar.onclick = () => terminar(true);
        cancelar.onclick = () => terminar(false);
        const botones = document.createElement("div");
        botones.className = "confirmar-botones";
        botones.append(cancelar, aceptar);
        cuadro.append(encabezado, texto, botones);
        fondo.append(cuadro);
        document.body.append(fondo);
        aceptar.focus();
    });
}

function descargarBase64(nombre, base64, tipo) {
    const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    const url = URL.createObjectURL(new Blob([bytes], { type: tipo || "application/octet-stream" }));
    const enlace = document.createElement("a");
    enlace.href = url;
    enlace.download = nombre;
    document.body.appendChild(enlace);
    enlace.click();
    enlace.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}

// saveAsFile(name, base64[, contentType])
function saveAsFile(nombre, base64, tipo) {
    descargarBase64(nombre, base64, tipo);
}

window.mudWindow = {
    downloadFile: (nombre, tipo, base64) => descargarBase64(nombre, base64, tipo),
    scrollToId: id => {
        const elemento = document.getElementById(id);
        if (elemento) {
            elemento.scrollIntoView({ behavior: "smooth", block: "end" });
        }
    }
};

// Text editor of the e-mail form (FormularioCorreo): an editable div. getQuillContent and
// loadQuillContent save and restore the editor's content as JSON text.
window.QuillFunctions = {
    createQuill: elemento => {
        elemento.contentEditable = "true";
        elemento.classList.add("editor-texto");
        return "";
    },
    getQuillText: elemento => elemento.innerText,
    getQuillHTML: elemento => elemento.innerHTML,
    getQuillContent: elemento => JSON.stringify({ html: elemento.innerHTML }),
    loadQuillContent: (elemento, contenido) => {
        elemento.innerHTML = contenido ? JSON.parse(contenido).html : "";
        return "";
    },
    disableQuillEditor: elemento => {
        elemento.contentEditable = "false";
        return "";
    }
};

// Photo of a shipping label (EtiquetaOcr): the picked image is shown in the img element, can be
// turned in steps of 90 degrees, and getCropped returns it as base64 JPEG whose longer side is at
// most maxEdge pixels.
window.shippingLabelCropper = (() => {
    let entrada = null, imagen = null, giro = 0, alCambiar = null;
    return {
        attach: (idArchivo, idImagen) => {
            entrada = document.getElementById(idArchivo);
            imagen = document.getElementById(idImagen);
            giro = 0;
            alCambiar = () => {
                const archivo = entrada.files && entrada.files[0];
                if (!archivo) return;
                const lector = new FileReader();
                lector.onload = () => {
                    imagen.src = lector.result;
                    imagen.style.display = "block";
                    giro = 0;
                    imagen.style.transform = "";
                };
                lector.readAsDataURL(archivo);
            };
            entrada.addEventListener("change", alCambiar);
        },
        rotate: grados => {
            giro = (giro + grados + 360) % 360;
            if (imagen) imagen.style.transform = "rotate(" + giro + "deg)";
        },
        reset: () => {
            giro = 0;
            if (entrada) entrada.value = "";
            if (imagen) {
                imagen.removeAttribute("src");
                imagen.style.transform = "";
                imagen.style.display = "none";
            }
        },
        getCropped: maxEdge => {
            if (!imagen || !imagen.getAttribute("src") || !imagen.naturalWidth) return "";
            const escala = Math.min(1, (maxEdge || 1600) / Math.max(imagen.naturalWidth, imagen.naturalHeight));
            const ancho = Math.round(imagen.naturalWidth * escala);
            const alto = Math.round(imagen.naturalHeight * escala);
            const lienzo = document.createElement("canvas");
            const volteada = giro === 90 || giro === 270;
            lienzo.width = volteada ? alto : ancho;
            lienzo.height = volteada ? ancho : alto;
            const ctx = lienzo.getContext("2d");
            ctx.translate(lienzo.width / 2, lienzo.height / 2);
            ctx.rotate(giro * Math.PI / 180);
            ctx.drawImage(imagen, -ancho / 2, -alto / 2, ancho, alto);
            return lienzo.toDataURL("image/jpeg", 0.9).split(",")[1];
        },
        destroy: () => {
            if (entrada && alCambiar) entrada.removeEventListener("change", alCambiar);
            entrada = imagen = alCambiar = null;
        }
    };
})();

// Payroll export (CalcularNomina): prints the element with the browser's print dialog, where it
// can be saved as PDF under the suggested name.
window.nominaExport = {
    exportToPdf: (idElemento, nombre) => {
        const elemento = document.getElementById(idElemento);
        if (!elemento) return;
        const ventana = window.open("", "_blank");
        ventana.document.write("<html><head><title></title><link rel=\"stylesheet\" href=\"" +
            document.baseURI + "css/app.css\"></head><body></body></html>");
        ventana.document.title = nombre;
        ventana.document.body.innerHTML = elemento.outerHTML;
        ventana.document.close();
        ventana.onload = () => { ventana.focus(); ventana.print(); };
    }
};

// New-version notice (PwaUpdate): when a service worker has a new version waiting, the .NET
// method is called; applyUpdate activates it and reloads the page.
const avisosActualizacion = new Map();
let siguienteAviso = 1;
let trabajadorEnEspera = null;

function avisarActualizacion(trabajador) {
    trabajadorEnEspera = trabajador;
    avisosActualizacion.forEach(aviso => aviso.referencia.invokeMethodAsync(aviso.metodo));
}

if ("serviceWorker" in navigator) {
    navigator.serviceWorker.getRegistration().then(registro => {
        if (!registro) return;
        if (registro.waiting) avisarActualizacion(registro.waiting);
        registro.addEventListener("updatefound", () => {
            const nuevo = registro.installing;
            nuevo && nuevo.addEventListener("statechange", () => {
                if (nuevo.state === "installed" && navigator.serviceWorker.controller) avisarActualizacion(nuevo);
            });
        });
    });
}

function registerForUpdateAvailableNotification(referencia, metodo) {
    const id = siguienteAviso++;
    avisosActualizacion.set(id, { referencia, metodo });
    if (trabajadorEnEspera) referencia.invokeMethodAsync(metodo);
    return id;
}

function unregisterForUpdateAvailableNotification(id) {
    avisosActualizacion.delete(id);
}

function applyUpdate() {
    if (trabajadorEnEspera) {
        navigator.serviceWorker.addEventListener("controllerchange", () => location.reload());
        trabajadorEnEspera.postMessage({ type: "SKIP_WAITING" });
    } else {
        location.reload();
    }
}
