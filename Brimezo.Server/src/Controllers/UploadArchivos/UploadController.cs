/*
 * Stores a file uploaded by the signed-in user under that user's tenant (Inquilino) and returns
 * the repository's result. The file's extension picks the branch: JPG, JPEG and PNG images are
 * decoded and a 150-pixel thumbnail is sized from them; PDFs are saved as a stream; XML goes to an
 * ArchivosRepositorio instance built with the CFDI services and logger. Any other extension gets a
 * 400 response.
 */
using Brimezo.Server.Contexts;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Objects.CFDI;
using Brimezo.Shared.Models;
using System.Drawing;


namespace Brimezo.Server.Controllers.UploadArchivos;


[ApiController]
[Route("api/[controller]")]
public class UploadController : ControllerBase
	{
	private readonly UserManager<ApplicationUser> userManager;
	private readonly ApplicationDbContext context;
	private readonly ICFDIService cfdi;
	private readonly ICFDIPagoRelacionService pagoRelaciones;
	private readonly ILogger<UploadController> logger;

	public UploadController(UserManager<ApplicationUser> userManager, ApplicationDbContext context, ICFDIService cfdi, ICFDIPagoRelacionService pagoRelaciones, ILogger<UploadController> logger)
		{
		this.userManager = userManager;
		this.context = context;
		this.cfdi = cfdi;
		this.pagoRelaciones = pagoRelaciones;
		this.logger = logger;
		}

	[HttpPost]
	public async Task<ActionResult<Guid>> PostImagen(ArchivoMongo archivo)
		{
		var user = await userManager.GetUserAsync(HttpContext.User);

		if (user is null) return NotFound("Usuario no encontrado, favor de iniciar sesión");
		// Inquilino is eagerly loaded because every save branch passes its InquilinoId.
		var userDbResult = context.Users.Where(x => x.Id == user.Id).Include(x => x.Cliente).Include(x => x.Inquilino).FirstOrDefault();

		// The extension is the text after the last dot, lowercased, so "Foto.JPG" gives "jpg"; a
		// name with no dot yields the whole name, which normally matches no branch.
		var ext = archivo.NombreArchivo.ToString().Split('.').Last().ToLowerInvariant();

		if (ext == "jpg" || ext == "jpeg" || ext == "png")
			{

			MemoryStream msIn = new(archivo.ArchivoEnBytes);
			Image original = Image.FromStream(msIn);

			int newHeight = 150;
			int newWidth = 150;
			// Wider than 150 keeps the width at 150 and scales the height: 600x400 gives 150x100;
			// otherwise the height stays 150 and the width scales: 100x200 gives 75x150.
			if (original.Width > newWidth)
				{
				newHeight = Convert.ToInt32((double)(original.Height * newWidth) / (double)original.Width);
				}
			else
				{
				newWidth = Convert.ToInt32((double)(original.Width * newWidth) / (double)original.Height);
				}

			Image thumbnail = original.GetThumbnailImage(newWidth, newHeight, () => false, IntPtr.Zero);
			byte[] thumbnailBytes = null;

			var result = ArchivosRepositorio.GuardarImagen(archivo.ArchivoEnBytes, archivo.NombreArchivo, userDbResult.Inquilino.InquilinoId, thumbnailBytes);
			archivo.FechaDeSubida = DateTime.Now;
			return result;
			}

		else if (ext == "pdf")
			{
			MemoryStream pdfBuffer = new(archivo.ArchivoEnBytes);
			var result = ArchivosRepositorio.GuardarMemoryStream(pdfBuffer, archivo.NombreArchivo, userDbResult.Inquilino.InquilinoId);
			archivo.FechaDeSubida = DateTime.Now;
			return result;
			}
		else if (ext == "xml")
			{
			MemoryStream xmlBuffer = new(archivo.ArchivoEnBytes);
			// XML needs an instance rather than the static helpers because parsing uses the
			// injected CFDI services and logger.
			ArchivosRepositorio repositorio = new ArchivosRepositorio(cfdi, pagoRelaciones, logger);
			var result = repositorio.UploadXML(xmlBuffer, userDbResult.Inquilino.InquilinoId);
			archivo.FechaDeSubida = DateTime.Now;
			return result;
			}

		return BadRequest("Archivo no válido!!");

		}

	}
