/*
 * Stores binary documents under free-form keys, keeping a metadata row in the database and the
 * bytes in a file whose path comes from the entity. Update (raw bytes in the body) and Upload
 * (multipart form) set expiry and MIME type, ask AdjustStorageSize to move the byte counter held
 * by the injected IStorageSize, save the row, and only then write the file. Get returns the file
 * for unexpired rows and pushes sliding expirations forward. Delete subtracts the file's length
 * from the counter, removes the file and drops the row. Each action opens and disposes its own Db
 * context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peltara.Client.SharedDataService.Entities;
using Peltara.Client.SharedDataService.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MimeDetective;
using MimeDetective.Extensions;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.SwaggerGen;
using BinaryDocument = Peltara.Client.SharedDataService.Entities.BinaryDocument;

namespace Peltara.Client.SharedDataService.Controllers
{
    [Route("api/[controller]")]
    public class FilesController : Controller
    {
        /// <summary>
        /// Receives the byte counter that every write and delete in this controller reads or
        /// adjusts.
        /// </summary>
        public FilesController(IStorageSize storageSize)
        {
            this.StorageSize = storageSize;
        }

        private IStorageSize StorageSize { get; }

        /// <summary>
        ///     Get list of file keys.
        /// </summary>
        [HttpGet]
        [Route("")]
        [SwaggerResponse(200, type: typeof(List<string>))]
        [SwaggerResponse(500, type: typeof(Models.Error))]
        public async Task<List<String>> GetList(CancellationToken ct = default(CancellationToken))
        {
            // Lists every stored key, expired or not, because no ExpiresUtc filter is applied
            // here.
            using (var db = new Db())
            {
                return await db.BinaryDocuments.Select(x => x.Key).ToListAsync(ct);
            }
        }

        /// <summary>
        ///     Get binary document.
        /// </summary>
        /// <param name="key">Case-insensitive object key</param>
        [HttpGet]
        [Route("{*key}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(500, type: typeof(Models.Error))]
        public async Task<IActionResult> Get(string key, CancellationToken ct = default(CancellationToken))
        {
            using (var db = new Db())
            {
                // Only rows whose ExpiresUtc is at or after the current UTC time match, so an
                // expired row answers 404 even while it is still stored; SingleOrDefaultAsync
                // throws if two rows share the key.
                var entity = await db.BinaryDocuments.SingleOrDefaultAsync(x => x.Key == key && x.ExpiresUtc >= DateTime.UtcNow, ct);
                if (entity == null)
                {
                    return this.NotFound();
                }

                var fileInfo = new FileInfo(entity.GetFilePath());
                if (!fileInfo.Exists)
                {
                    // The file for this entry is missing. It has probably expired and has been deleted.

                    // Remove the entity from the database. If also the file is missing, return NotFound.
                    db.BinaryDocuments.Remove(entity);
                    // The removal is saved before answering 404, so later lookups of this key find
                    // nothing; the byte counter is left as it is since there is no file length to
                    // subtract.
                    await db.SaveChangesAsync(ct);
                    return this.NotFound();
                }

                // Update the sliding expiration
                if (entity.SlidingExpirationSeconds != null)
                {
                    // Each successful read resets expiry to now plus the stored window, so a
                    // 600-second entry read at time T now expires at T plus 600 seconds.
                    entity.ExpiresUtc = DateTime.UtcNow.AddSeconds(entity.SlidingExpirationSeconds.Value);
                    await db.SaveChangesAsync(ct);
                }

                // Return the file to the client
                return new PhysicalFileResult(fileInfo.FullName, entity.MimeType);
            }
        }

        /// <summary>
        ///     Save binary document, adding or updating.
        /// </summary>
        [HttpPut]
        [Route("{*key}")]
        [SwaggerResponse(201)]
        [SwaggerResponse(500, type: typeof(Models.Error))]
        [SwaggerResponse(507)]
        public async Task<IActionResult> Update(string key, [FromBody]Models.BinaryDocument doc, CancellationToken ct = default(CancellationToken))
        {
            // Declared outside the using block so the file can be written after the context has
            // been disposed.
            FileInfo fileInfo;

            using (var db = new Db())
            {
                // No expiry filter here, so an expired row with this key is reused and revived
                // rather than duplicated, keeping its CreatedUtc and Guid.
                var entity = await db.BinaryDocuments.SingleOrDefaultAsync(x => x.Key == key, ct);
                if (entity == null)
                {
                    // A fresh Guid and creation time are assigned only when the key is new, never
                    // on later updates.
                    entity = new Entities.BinaryDocument
                    {
                        CreatedUtc = DateTime.UtcNow,
                        Key = key,
                        Guid = Guid.NewGuid()
                    };
                    db.BinaryDocuments.Add(entity);
                }
                entity.ExpiresUtc = DateTime.UtcNow.AddSeconds(doc.ExpirationSeconds);
                // Sliding entries keep the window length so Get can renew it; absolute entries
                // store null, which Get reads as no renewal.
                entity.SlidingExpirationSeconds = doc.ExpirationType == ExpirationType.Sliding ? doc.ExpirationSeconds : (int?)null;
                // The type comes from the request if non-null, else from detecting the bytes, else
                // the generic binary type; a body with MimeType null and unrecognized bytes ends
                // up as application/octet-stream.
                entity.MimeType = doc.MimeType ?? doc.Data.GetFileType()?.Mime ?? "application/octet-stream";

                fileInfo = new FileInfo(entity.GetFilePath());
                // A missing file counts as 0 bytes, so a new key is charged its full length while
                // an overwrite is charged only the difference.
                var oldSize = fileInfo.Exists ? fileInfo.Length : 0L;

                // Checking the limit before SaveChangesAsync means a rejected write leaves the row
                // unsaved, because the tracked changes are discarded with the context.
                if (!this.AdjustStorageSize(oldSize, doc.Data.Length))
                {
                    return this.StatusCode(507);
                }

                await db.SaveChangesAsync(ct);
            }

            // Store the file
            fileInfo.Directory.Create();
            // Directory.Create above also succeeds when the folder already exists, and
            // WriteAllBytesAsync replaces any previous content entirely.
            await System.IO.File.WriteAllBytesAsync(fileInfo.FullName, doc.Data, ct);

            // The 201 response carries a Location that points at Get for the same key.
            return this.CreatedAtAction(nameof(this.Get), new
            {
                key = key
            });

        }

        /// <summary>
        ///     Delete bynary document.
        /// </summary>
        [HttpDelete]
        [Route("{*key}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(404)]
        [SwaggerResponse(500, type: typeof(Models.Error))]
        public IActionResult Delete(string key)
        {
            using (var db = new Db())
            {
                // Unlike Get, no expiry filter applies, so expired entries can still be deleted.
                var entity = db.BinaryDocuments.SingleOrDefault(x => x.Key == key);
                if (entity == null)
                {
                    return this.NotFound();
                }

                var fileInfo = new FileInfo(entity.GetFilePath());
                if (fileInfo.Exists)
                {
                    // The counter drops by the file's length before the file is deleted, so
                    // deleting a 2,048-byte file lowers the total by 2,048; if the file is
                    // missing, only the row is removed.
                    this.StorageSize.AddSize(fileInfo.Length * -1L);
                    fileInfo.Delete();
                }

                db.BinaryDocuments.Remove(entity);
                db.SaveChanges();
                return this.Ok();
            }
        }

        /// <summary>
        ///     Save (add or update) binary document via file upload.
        /// </summary>
        [HttpPost]
        [Route("upload")]
        [SwaggerResponse(201)]
        [SwaggerResponse(500, type: typeof(Models.Error))]
        [SwaggerResponse(507)]
        public async Task<IActionResult> Upload([FromForm]string key, [FromForm]ExpirationType expirationType, [FromForm]int expirationSeconds, [FromForm]IFormFile file, [FromForm]string mimeType, CancellationToken ct = default(CancellationToken))
        {
            // The uploaded stream stays open across the database work and the copy, since its
            // length feeds the limit check and its bytes become the file.
            using (var fileStream = file.OpenReadStream())
            {
                FileInfo fileInfo;
                using (var db = new Db())
                {
                    var entity = await db.BinaryDocuments.SingleOrDefaultAsync(x => x.Key == key, ct);
                    if (entity == null)
                    {
                        entity = new Entities.BinaryDocument
                        {
                            CreatedUtc = DateTime.UtcNow,
                            Key = key,
                            Guid = Guid.NewGuid()
                        };
                        db.BinaryDocuments.Add(entity);
                    }
                    entity.ExpiresUtc = DateTime.UtcNow.AddSeconds(expirationSeconds);
                    entity.SlidingExpirationSeconds = expirationType == ExpirationType.Sliding ? expirationSeconds : (int?)null;
                    // A null, empty or whitespace mimeType triggers detection from the stream
                    // content, falling back to the generic binary type.
                    entity.MimeType = string.IsNullOrWhiteSpace(mimeType) ? fileStream.GetFileType()?.Mime ?? "application/octet-stream" : mimeType;

                    fileInfo = new FileInfo(entity.GetFilePath());
                    var oldSize = fileInfo.Exists ? fileInfo.Length : 0L;

                    // The form file's stream length is the new size passed to the limit check.
                    if (!this.AdjustStorageSize(oldSize, fileStream.Length))
                    {
                        return this.StatusCode(507);
                    }

                    await db.SaveChangesAsync(ct);
                }

                // Store the file
                fileInfo.Directory.Create();
                using (var dest = fileInfo.Create())
                {
                    // Rewinds to the start because type detection above may have read from the
                    // stream; without this the copy could begin partway through the content.
                    fileStream.Position = 0;
                    // CopyToAsync is called without the request's cancellation token, so once
                    // started the copy is not cancelled with the request.
                    await fileStream.CopyToAsync(dest);
                }
            }

            return this.CreatedAtAction(nameof(this.Get), new
            {
                key = key
            });

        }

        /// <summary>
        /// Applies a size change to the shared counter only if it fits: delta is newSize minus
        /// oldSize, and a positive Config.MaxStorageSizeBytes caps the total, while 0 or less
        /// disables the cap. Example: replacing a 300-byte file with 500 bytes while the total is
        /// 9,900 under a 10,000 limit gives 9,900 + 200 = 10,100, so it returns false and the
        /// counter is unchanged; shrinking gives a negative delta that lowers the total.
        /// </summary>
        private bool AdjustStorageSize(long oldSize, long newSize)
        {
            var delta = newSize - oldSize;
            if (Config.MaxStorageSizeBytes > 0 && (this.StorageSize.GetStorageSize() + delta) > Config.MaxStorageSizeBytes)
            {
                return false;
            }

            this.StorageSize.AddSize(delta);
            return true;
        }

    }
}
