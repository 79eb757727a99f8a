/*
 * Reports a fixed version string over HTTP, reachable by GET or POST from any origin.
 */
using System;
using System.Web.Http;
using System.Web.Http.Cors;

namespace MelvaVex.Host.Controller.Cyber
{
    [EnableCorsAttribute("*", "*", "*")]
    public class InfoController : ApiController
    {
        /// <summary>
        /// Lấy Version
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public string Version()
        {
            return "V1.0";
        }
    }
}
