/*
 * Stores JSON values as text rows in the database under free-form keys, each with an absolute or
 * sliding expiry. Update creates or replaces a row after checking the byte counter against the
 * configured limit. Get returns unexpired rows with their remaining lifetime and renews sliding
 * ones, and Delete removes rows whatever their expiry. Each action opens and disposes its own Db
 * context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peltara.Client.SharedDataService.Entities;
using Peltara.Client.SharedDataService.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.SwaggerGen;
using Error = Peltara.Client.SharedDataService.Models.Error;

namespace Peltara.Client.SharedDataService.Controllers
{
    [Route("api/[controller]")]
    public class JsonController : Controller
    {
        /// <summary>
        /// The counter is only read here, in Update's limit check.
        /// </summary>
        public JsonController(IStorageSize storageSize)
        {
            this.StorageSize = storageSize;
        }

        private IStorageSize StorageSize { get; }

        /// <summary>
        ///     Get list of keys.
        /// </summary>
        [HttpGet]
        [Route("")]
        [SwaggerResponse(200, type: typeof(List<string>))]
        [SwaggerResponse(500, type: typeof(Error))]
        public async Task<List<string>> GetList(CancellationToken ct = default(CancellationToken))
        {
            using (var db = new Db())
            {
                // Every stored key is listed, including expired ones.
                return await db.JsonDocuments.Select(x => x.Key).ToListAsync(ct);
            }
        }

        /// <summary>
        ///     Delete value.
        /// </summary>
        /// <param name="key">Case-insensitive object key</param>
        [HttpDelete]
        [Route("{*key}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(404)]
        [SwaggerResponse(500, type: typeof(Error))]
        public IActionResult Delete(string key)
        {
            using (var db = new Db())
            {
                // No expiry filter here, so expired rows can be deleted too.
                var entity = db.JsonDocuments.SingleOrDefault(x => x.Key == key);
                if (entity == null)
                {
                    return this.NotFound();
                }

                db.JsonDocuments.Remove(entity);
                db.SaveChanges();
                return this.Ok();
            }
        }

        /// <summary>
        ///     Get JSON string.
        /// </summary>
        /// <param name="key">Case-insensitive object key</param>
        [HttpGet]
        [Route("{*key}")]
        [SwaggerResponse(200, type: typeof(Models.JsonDocument))]
        [SwaggerResponse(404)]
        [SwaggerResponse(500, type: typeof(Error))]
        public IActionResult Get(string key)
        {
            using (var db = new Db())
            {
                // Expired rows give 404; SingleOrDefault throws if more than one row matches the
                // key.
                var entity = db.JsonDocuments.SingleOrDefault(x => x.Key == key && x.ExpiresUtc >= System.DateTime.UtcNow);
                if (entity == null)
                {
                    return this.NotFound();
                }

                // Update the sliding expiration
                if (entity.SlidingExpirationSeconds != null)
                {
                    // The renewal is saved before the response is built, so the reported lifetime
                    // is measured from this read.
                    entity.ExpiresUtc = System.DateTime.UtcNow.AddSeconds(entity.SlidingExpirationSeconds.Value);
                    db.SaveChanges();
                }

                // The stored text is parsed with JObject.Parse, which throws if it is not a JSON
                // object; ExpirationSeconds is the remaining time truncated to whole seconds, so a
                // 60-second sliding entry just renewed usually reports 59 because time passes
                // between the two UtcNow calls.
                var doc = new Models.JsonDocument {
                    Value = Newtonsoft.Json.Linq.JObject.Parse(entity.Value),
                    ExpirationType = entity.SlidingExpirationSeconds == null ? ExpirationType.Absolute : ExpirationType.Sliding,
                    ExpirationSeconds = (int)(entity.ExpiresUtc - System.DateTime.UtcNow).TotalSeconds
                };
                return this.Ok(doc);
            }
        }

        /// <summary>
        ///     Save JSON document, adding or updating.
        /// </summary>
        [HttpPut]
        [Route("{*key}")]
        [SwaggerResponse(201)]
        [SwaggerResponse(500, type: typeof(Error))]
        [SwaggerResponse(507)]
        public IActionResult Update(string key, [FromBody]Models.JsonDocument value)
        {
            // Returns 507 only when a positive limit is set and the tracked total is already above
            // it.
            if (Config.MaxStorageSizeBytes > 0 && this.StorageSize.GetStorageSize() > Config.MaxStorageSizeBytes)
            {
                return this.StatusCode(507);
            }

            using (var db = new Db())
            {
                // An existing row, expired or not, is overwritten in place; a new row gets its
                // creation time only here.
                var doc = db.JsonDocuments.SingleOrDefault(x => x.Key == key);
                if (doc == null)
                {
                    doc = new Entities.JsonDocument
                    {
                        Key = key,
                        CreatedUtc = System.DateTime.UtcNow
                    };
                    db.JsonDocuments.Add(doc);
                }
                // The value is stored as its text form, which Get parses back.
                doc.Value = value.Value.ToString();
                doc.ExpiresUtc = System.DateTime.UtcNow.AddSeconds(value.ExpirationSeconds);
                // Sliding entries keep the window for Get to renew; absolute ones store null.
                doc.SlidingExpirationSeconds = value.ExpirationType == ExpirationType.Sliding ? value.ExpirationSeconds : (int?)null;

                db.SaveChanges();

                // The 201 response's Location points at Get for the same key.
                return this.CreatedAtAction(nameof(this.Get), new
                {
                    key = key
                });
            }
        }

    }
}
