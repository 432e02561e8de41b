using Microsoft.AspNetCore.Http;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Peltara.Client.SharedDataService
{
    public class FormFileOperationFilter : IOperationFilter
    {
        private const string FormDataMimeType = "multipart/form-data";

        public void Apply(Operation operation, OperationFilterContext context)
        {
            var fileParameterNames = context.ApiDescription.ActionDescriptor.Parameters
                .Where(x => x.ParameterType.IsAssignableFrom(typeof(IFormFile)))
                .Select(x => x.Name)
                .ToList();

            if (fileParameterNames.Any())
            {
                var formFileParameters = operation.Parameters
                    .OfType<NonBodyParameter>()
                    .Where(x => FormFilePropertyNames.Contains(x.Name))
                    .ToArray();

                var insertIndex = operation.Parameters.IndexOf(formFileParameters.First());
                foreach (var parameter in formFileParameters)
                {
                    operation.Parameters.Remove(parameter);
                }

                foreach (var name in fileParameterNames)
                {
                    var formFileParameter = new NonBodyParameter
                    {
                        Name = name,
                        In = "formData",
                        Description = "The file to upload.",
                        Required = true,
                        Type = "file"
                    };
                    operation.Parameters.Insert(insertIndex, formFileParameter);
                }

                if (!operation.Consumes.Contains(FormDataMimeType))
                {
                    operation.Consumes.Add(FormDataMimeType);
                }
            }
        }

        private static readonly string[] FormFilePropertyNames = typeof(IFormFile).GetTypeInfo().DeclaredProperties.Select(x => x.Name).ToArray();
    }
}
