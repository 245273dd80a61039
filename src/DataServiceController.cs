/*
 * Declares an API controller routed at api/DataService with a parameterless constructor and no
 * actions, so it maps no endpoints yet.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using CALBEDOR.Model;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using DataModels;
using DataModels.Models;
using DataModels.Models.DTO;
using DataModels.Models.ViewModels;
using DataModels.Core;
using Newtonsoft.Json;
using CALBEDOR.Data;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Web;



namespace CALBEDOR.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DataServiceController : ControllerBase{

        /// <summary>
        /// Takes no dependencies. Injected services would be added as constructor parameters here,
        /// following AccountController.
        /// </summary>
        public DataServiceController()
        { 

        }

    }
}
