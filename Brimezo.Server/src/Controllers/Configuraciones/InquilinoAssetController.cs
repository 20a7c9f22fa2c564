/*
 * Serves each signed-in user's tenant files over HTTP. Every action first resolves the caller's
 * InquilinoId through ResolveInquilinoIdAsync and answers 401 when there is none. Listing, saving
 * and deleting go through IInquilinoAssetStore, while sizes and downloads read the InquilinoAssets
 * table directly through the context. Files are addressed per tenant by their TipoActivo value.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Assets;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Controllers.Configuraciones
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class InquilinoAssetController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IInquilinoAssetStore _store;

        public InquilinoAssetController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IInquilinoAssetStore store)
        {
            _context = context;
            _userManager = userManager;
            _store = store;
        }

        [HttpGet]
        public async Task<ActionResult<List<InquilinoAssetSummaryDTO>>> List()
        {
            var inquilinoId = await ResolveInquilinoIdAsync();
            if (inquilinoId == null) return Unauthorized();

            var assets = await _store.ListMetadataAsync(inquilinoId.Value);
            // Sizes come from the stored content length rather than from the store's metadata, and
            // a null Content counts as 0 bytes; the dictionary is keyed by Tipo, so a second row
            // with the same tenant and Tipo would make ToDictionaryAsync throw.
            var sizes = await _context.InquilinoAssets
                .Where(x => x.InquilinoId == inquilinoId.Value)
                .Select(x => new { x.Tipo, Size = x.Content == null ? 0 : x.Content.Length })
                .ToDictionaryAsync(x => x.Tipo, x => x.Size);

            // Metadata with no matching row in the size lookup is reported with SizeBytes 0.
            return assets.Select(m => new InquilinoAssetSummaryDTO
            {
                Tipo = m.Tipo,
                FileName = m.FileName,
                ContentType = m.ContentType,
                Sha256 = m.Sha256,
                UpdatedAt = m.UpdatedAt,
                SizeBytes = sizes.TryGetValue(m.Tipo, out var s) ? s : 0,
            }).ToList();
        }

        [HttpPost]
        public async Task<ActionResult> Upload([FromBody] InquilinoAssetUploadDTO dto)
        {
            // The body is validated before the tenant lookup, so a malformed request gets 400
            // without any database work.
            if (dto == null || dto.Content == null || dto.Content.Length == 0)
                return BadRequest("Contenido vacio");
            if (string.IsNullOrWhiteSpace(dto.FileName))
                return BadRequest("Nombre de archivo requerido");
            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes; content of exactly that length
            // passes.
            if (dto.Content.Length > 10 * 1024 * 1024)
                return BadRequest("El archivo excede 10 MB");

            var inquilinoId = await ResolveInquilinoIdAsync();
            if (inquilinoId == null) return Unauthorized();

            await _store.SaveAsync(inquilinoId.Value, dto.Tipo, dto.FileName, dto.ContentType, dto.Content);
            return Ok();
        }

        [HttpDelete("{tipo}")]
        public async Task<ActionResult> Delete(TipoActivo tipo)
        {
            var inquilinoId = await ResolveInquilinoIdAsync();
            if (inquilinoId == null) return Unauthorized();

            await _store.DeleteAsync(inquilinoId.Value, tipo);
            return Ok();
        }

        [HttpGet("download/{tipo}")]
        public async Task<ActionResult> Download(TipoActivo tipo)
        {
            var inquilinoId = await ResolveInquilinoIdAsync();
            if (inquilinoId == null) return Unauthorized();

            // Filtering on both tenant and type keeps a caller from reaching another tenant's
            // file; the entity is only read, hence AsNoTracking.
            var asset = await _context.InquilinoAssets.AsNoTracking()
                .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId.Value && x.Tipo == tipo);
            if (asset == null || asset.Content == null) return NotFound();

            // A missing or blank stored type falls back to the generic binary type.
            var contentType = string.IsNullOrWhiteSpace(asset.ContentType)
                ? "application/octet-stream"
                : asset.ContentType;
            return File(asset.Content, contentType, asset.FileName);
        }

        /// <summary>
        /// Gets the Identity user from the request's claims, then reloads it with Inquilino
        /// included; returns null when there is no user or no linked tenant, which every action
        /// maps to 401.
        /// </summary>
        private async Task<Guid?> ResolveInquilinoIdAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null) return null;
            var full = await _context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);
            return full?.Inquilino?.InquilinoId;
        }
    }
}
