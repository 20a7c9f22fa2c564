/*
 * Renders the profile page as two fixed blocks of HTML with no parameters, state or event
 * handlers. Each render, BuildRenderTree emits the header card and then the body section, always
 * in that order. Because both blocks are constants, every render after the first produces the same
 * tree and the diff finds nothing to update. The collapse toggle, tooltip and gallery behaviour
 * rest only on classes and data- attributes in the markup; no C# here reacts to them, so they act
 * only if page script reads those attributes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.pages;

/// <summary>
/// The router finds routable components by this attribute, so this class answers the client-side
/// path /perfil; changing the string changes the URL, and any link that targets the page must
/// change with it.
/// </summary>
[Route("/perfil")]
public class Profile : ComponentBase
{
    /// <summary>
    /// Builds the whole page from two markup frames and nothing else, so there are no child
    /// components, bindings or attributes for Blazor to track; all visible content lives in the two
    /// constants below.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants because the renderer matches frames across
        // renders by them; they must stay fixed and rise in source order, so a frame added between
        // these two needs a number that keeps that order (for example 0, 1, 2 after renumbering).
        // AddMarkupContent inserts the string as raw HTML, not encoded text, so every tag in it is
        // live and the renderer treats the block as one opaque unit it never diffs inside.
        builder.AddMarkupContent(0, HeaderMarkup);
        // Emitted second, so the body lands after the header in the DOM. Each constant is inserted
        // as its own fragment, so a tag opened in one cannot be closed in the other, and each
        // string must stay balanced on its own.
        builder.AddMarkupContent(1, BodyMarkup);
    }

    /// <summary>
    /// Header card markup as a raw string literal, so the double quotes in attributes need no
    /// escaping. The closing delimiter sits at column 0, so no indentation is stripped from the
    /// lines. The blank line before the delimiter leaves one trailing newline in the value.
    /// Relative image paths resolve against the document's base URL, not the route. With a base of
    /// "/", "../assets/img/team/2.jpg" climbs no higher than the root and becomes
    /// "/assets/img/team/2.jpg". Text here is raw HTML, so a literal "&lt;" or "&amp;" in a name or
    /// caption must be written as an entity.
    /// </summary>
    private const string HeaderMarkup = """
<div class="card mb-3">
        <div class="card-header position-relative min-vh-25 mb-7">
          <div class="bg-holder rounded-soft rounded-bottom-0"
            style="background-image:url(../assets/img/generic/4.jpg);">
          </div>
    
          <div class="avatar avatar-5xl avatar-profile">
            <img class="rounded-circle img-thumbnail shadow-sm" src="../assets/img/team/2.jpg" width="200" alt="" />
          </div>
        </div>
        <div class="card-body">
          <div class="row">
            <div class="col-lg-8">
              <h4 class="mb-1"> Luis M.
                <small data-toggle="tooltip" data-placement="right" title="Verified"
                  data-fa-transform="shrink-4 down-2" class="fas fa-check-circle text-primary ml-1"></small>
              </h4>
              <h5 class="fs-0 font-weight-normal">Ingeniero de Software</h5>
              <p class="text-500">New York, USA</p>
              <button class="btn btn-falcon-primary btn-sm px-3" type="button">Mensaje</button>
              <hr class="border-dashed my-4 d-lg-none" />
            </div>
            <div class="col pl-2 pl-lg-3">
              <a href="#" class="media align-items-center mb-2">
                <span class="fas fa-user-circle fs-4 mr-2 text-700"></span>
                <div class="media-body">
                  <h6 class="mb-0">Cuenta del Sistema</h6>
                </div>
              </a>
             
              <a href="#" class="media align-items-center mb-2">
                <img class="d-flex align-self-center mr-2" src="../assets/img/logos/g.png" alt="Generic placeholder image" width="30" />
                <div class="media-body">
                  <h6 class="mb-0">Cuenta de Google</h6>
                </div>
              </a>
             
            </div>
          </div>
        </div>
</div>

""";

    /// <summary>
    /// Body markup split into a col-lg-8 main column and a col-lg-4 sidebar; in the Bootstrap grid
    /// 8 + 4 fill the 12-column row from the large breakpoint up and stack below it. The intro uses
    /// "collapse show", so it starts expanded, matching aria-expanded="true" on the footer button.
    /// That button's data-target "#profile-intro" must equal the div's id, which must stay unique
    /// in the page or the toggle can pick the wrong element. Links such as "actividades",
    /// "detalle-evento" and "eventos" are relative, so with a base of "/" they become
    /// "/actividades" and so on, which the router can handle client-side if a component declares
    /// that route.
    /// </summary>
    private const string BodyMarkup = """
<div class="row no-gutters">
      <div class="col-lg-8 pr-lg-2">
        <div class="card mb-3">
          <div class="card-header bg-light">
            <h5 class="mb-0">Información del Empleado</h5>
          </div>
          <div class="card-body text-justify">
            <p class="mb-0 text-1000"> Dedicated, passionate, and accomplished Full Stack Developer with 9+ years of
              progressive experience working as an Independent Contractor for Google and developing and growing my
              educational social network that helps others learn programming, web design, game development, networking.
            </p>
            <div class="collapse show" id="profile-intro">
              <p class="mt-3 text-1000"> I’ve acquired a wide depth of knowledge and expertise in using my technical
                skills in programming, computer science, software development, and mobile app development to developing
                solutions to help organizations increase productivity, and accelerate business performance. </p>
              <p class="text-1000"> It’s great that we live in an age where we can share so much with technology but
                I’m but I’m ready for the next phase of my career, with a healthy balance between the virtual world and
                a workplace where I help others face-to-face. </p>
              <p class="text-1000 mb-0"> There’s always something new to learn, especially in IT-related fields. People
                like working with me because I can explain technology to everyone, from staff to executives who need me
                to tie together the details and the big picture. I can also implement the technologies that successful
                projects need. </p>
            </div>
          </div>
          <div class="card-footer bg-light p-0 border-top">
            <button class="btn btn-link btn-block btn-intro-collapse" type="button" data-toggle="collapse"
              data-target="#profile-intro" aria-expanded="true" aria-controls="profile-intro"> Mostrar
              <span class="less">Menos<span class="fas fa-chevron-up ml-2 fs--2"></span></span><span
                class="full">Todo<span class="fas fa-chevron-down ml-2 fs--2"></span></span></button>
          </div>
        </div>
        <div class="card mb-3">
          <div class="card-header bg-light d-flex justify-content-between">
            <h5 class="mb-0">Actividades</h5><a class="text-sans-serif" href="actividades">Ver Todo</a>
          </div>
          <div class="card-body fs--1 p-0">
            <a class="border-bottom-0 notification rounded-0 border-x-0 border border-300" href="#!">
              <div class="notification-avatar">
                <div class="avatar avatar-xl mr-3">
                  <div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">🎁</span></div>
                </div>
              </div>
              <div class="notification-body">
                <p class="mb-1"><strong>Jennifer Kent</strong> Cumpleaños <strong>Anthony Hopkins</strong></p>
                <span class="notification-time">Noviembre 13, 5:00 Am</span>
              </div>
            </a>

            <a class="border-bottom-0 notification rounded-0 border-x-0 border border-300" href="#!">
              <div class="notification-avatar">
                <div class="avatar avatar-xl mr-3">
                  <div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">🏷️</span></div>
                </div>
              </div>
              <div class="notification-body">
                <p class="mb-1"><strong>California Institute of Technology</strong> tagged <strong>Anthony Hopkins</strong> in
                  a post.</p>
                <span class="notification-time">November 8, 5:00 PM</span>
              </div>
            </a>

            <a class="border-bottom-0 notification rounded-0 border-x-0 border border-300" href="#!">
              <div class="notification-avatar">
                <div class="avatar avatar-xl mr-3">
                  <div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">📋️</span></div>
                </div>
              </div>
              <div class="notification-body">
                <p class="mb-1"> <strong>Anthony Hopkins</strong> joined <strong>Victory day cultural Program</strong>
                  with <strong>Tony Stark</strong></p>
                <span class="notification-time">November 01, 11:30 AM</span>
              </div>
            </a>

            <a class="notification border-x-0 border-bottom-0 border-300 rounded-top-0" href="#!">
              <div class="notification-avatar">
                <div class="avatar avatar-xl mr-3">
                  <div class="avatar-emoji rounded-circle "><span role="img" aria-label="Emoji">📅️</span></div>
                </div>
              </div>
              <div class="notification-body">
                <p class="mb-1"><strong>Massachusetts Institute of Technology</strong> invited <strong>Anthony Hopkin</strong>
                  to an event</p>
                <span class="notification-time">October 28, 12:00 PM</span>
              </div>
            </a>
          </div>
        </div>
        <div class="card mb-3 mb-xl-0">
          <div class="card-header bg-light">
            <h5 class="mb-0">Fotos de Perfil</h5>
          </div>
          <div class="card-body overflow-hidden">
            <div class="row no-gutters">
              <div class="col-6 p-1"><a href="../assets/img/generic/4.jpg" data-fancybox="gallery"
                  data-caption="Image caption"><img class="rounded w-100" src="../assets/img/generic/4.jpg" alt="" /></a></div>
              <div class="col-6 p-1"><a href="../assets/img/generic/5.jpg" data-fancybox="gallery"
                  data-caption="Image caption"><img class="rounded w-100" src="../assets/img/generic/5.jpg" alt="" /></a></div>
              <div class="col-4 p-1"><a href="../assets/img/gallery/4.jpg" data-fancybox="gallery"
                  data-caption="Image caption"><img class="rounded w-100" src="../assets/img/gallery/4.jpg" alt="" /></a></div>
              <div class="col-4 p-1"><a href="../assets/img/gallery/5.jpg" data-fancybox="gallery"
                  data-caption="Image caption"><img class="rounded w-100" src="../assets/img/gallery/5.jpg" alt="" /></a></div>
              <div class="col-4 p-1"><a href="../assets/img/gallery/3.jpg" data-fancybox="gallery"
                  data-caption="Image caption"><img class="rounded w-100" src="../assets/img/gallery/3.jpg" alt="" /></a></div>
            </div>
          </div>
        </div>
      </div>
      <div class="col-lg-4 pl-lg-2">
        <div class="sticky-top sticky-sidebar">
          <div class="card mb-3 mb-lg-0">
            <div class="card-header bg-light">
              <h5 class="mb-0">Pendientes</h5>
            </div>
            <div class="card-body fs--1">
              <div class="media btn-reveal-trigger">
                <div class="calendar">
                  <span class="calendar-month">Feb</span>
                  <span class="calendar-day">21</span>
                </div>
                <div class="media-body position-relative pl-3">
                  <h6 class="fs-0 mb-0"><a href="detalle-evento">Hacer el Inventario</a></h6>
                  <p class="mb-1">Organizado por <a href="#!" class="text-700">Jefe de Almacen</a></p>
                  <p class="text-1000 mb-0">Hora: 6:00AM</p>
                  <p class="text-1000 mb-0">Duración: 1 semana</p>
                  <hr class="border-dashed border-bottom-0" />
                </div>
              </div>
              <div class="media btn-reveal-trigger">
                <div class="calendar">
                  <span class="calendar-month">Dec</span>
                  <span class="calendar-day">31</span>
                </div>
                <div class="media-body position-relative pl-3">
                  <h6 class="fs-0 mb-0"><a href="detalle-evento">Crear Facturas</a></h6>
                  <p class="mb-1">Organizado por <a href="#!" class="text-700">Gerente</a></p>
                  <p class="text-1000 mb-0">Hora: 11:00PM</p>
                  <p class="text-1000 mb-0">Duración: 11:00PM A 12:00Pm</p>
                  <hr class="border-dashed border-bottom-0" />
                </div>
              </div>
              <div class="media btn-reveal-trigger">
                <div class="calendar">
                  <span class="calendar-month">Dec</span>
                  <span class="calendar-day">16</span>
                </div>
                <div class="media-body position-relative pl-3">
                  <h6 class="fs-0 mb-0"><a href="detalle-evento">Enviar Material</a></h6>
                  <p class="mb-1">Organizado por <a href="#!" class="text-700">Dpto. Comptas</a></p>
                  <p class="text-1000 mb-0">Hora: 9:00AM</p>
                  <p class="text-1000 mb-0">Locación: Cambridge Masonic Hall Association</p>
                </div>
              </div>
            </div>
            <div class="card-footer bg-light py-0 border-top"><a class="btn btn-link btn-block"
                href="eventos">Ver Todo<span class="fas fa-chevron-right ml-1 fs--2"></span></a></div>
          </div>
        </div>
      </div>
</div>
""";
}
