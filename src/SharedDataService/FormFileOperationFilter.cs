/*
 * Swagger operation filter that describes IFormFile action parameters as binary fields of a
 * multipart/form-data request body. It finds the file parameters and makes sure a form-data media
 * type exists. It then removes the schema properties whose names match IFormFile's own members,
 * such as FileName or Length, and adds one required binary string property for each file
 * parameter.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Peltara.Client.SharedDataService
{
    public class FormFileOperationFilter : IOperationFilter
    {
        private const string FormDataMimeType = "multipart/form-data";

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // IsAssignableFrom matches parameters whose declared type can hold an IFormFile, such
            // as IFormFile itself or object, but not IFormFileCollection.
            var fileParameterNames = context.ApiDescription.ActionDescriptor.Parameters
                .Where(x => x.ParameterType.IsAssignableFrom(typeof(IFormFile)))
                .Select(x => x.Name)
                .ToList();

            if (fileParameterNames.Any())
            {
                // An operation with no body gets one created, so the form-data content has
                // somewhere to attach.
                operation.RequestBody ??= new OpenApiRequestBody();
                if (!operation.RequestBody.Content.TryGetValue(FormDataMimeType, out var formData))
                {
                    formData = new OpenApiMediaType { Schema = new OpenApiSchema { Type = "object" } };
                    operation.RequestBody.Content.Add(FormDataMimeType, formData);
                }

                // ToArray takes a snapshot because the loop below removes entries from this same
                // dictionary.
                var formFileParameters = formData.Schema.Properties.Keys
                    .Where(x => FormFilePropertyNames.Contains(x))
                    .ToArray();

                foreach (var parameter in formFileParameters)
                {
                    formData.Schema.Properties.Remove(parameter);
                    formData.Encoding.Remove(parameter);
                }

                foreach (var name in fileParameterNames)
                {
                    var formFileParameter = new OpenApiSchema
                    {
                        Description = "The file to upload.",
                        Type = "string",
                        Format = "binary"
                    };
                    // The indexer overwrites an existing property of the same name instead of
                    // throwing.
                    formData.Schema.Properties[name] = formFileParameter;
                    formData.Schema.Required.Add(name);
                }
            }
        }

        /// <summary>
        /// Names of IFormFile's declared properties, computed once per process.
        /// </summary>
        private static readonly string[] FormFilePropertyNames = typeof(IFormFile).GetTypeInfo().DeclaredProperties.Select(x => x.Name).ToArray();
    }
}
