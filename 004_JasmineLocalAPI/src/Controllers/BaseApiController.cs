/*
 * Shared base that gives each derived controller automatic model validation and an
 * api/v1/{controller} route.
 */
using Microsoft.AspNetCore.Mvc;

namespace JasmineLocalAPI.Controllers
{
    [ApiController]
    [Route("api/v1/[controller]")]
    public abstract class BaseApiController : ControllerBase
    {
    }
}
