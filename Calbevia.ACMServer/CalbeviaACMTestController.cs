/*
 * Placeholder Web API controller whose actions return fixed values ("value1", "value2" or "value")
 * and whose Post, Put and Delete actions accept input but do nothing with it.
 */
using System.Collections.Generic;
using System.Web.Http;
 
namespace Calbevia.ACMServer
{
    public class CalbeviaACMTestController : ApiController
    {
        public IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        public string Get(int id)
        {
            return "value";
        }

        public void Post([FromBody]string value)
        {
        }

        public void Put(int id, [FromBody]string value)
        {
        }

        public void Delete(int id)
        {
        }
    }
}
