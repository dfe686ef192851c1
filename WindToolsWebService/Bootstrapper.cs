/*
 * Configures the Nancy application. The application container gets the camel-case JSON serializer,
 * the controller instances from the IControllerContainer passed in, and the FluentValidation
 * adapter factory. A static content directory for images is added. For each request, responses get
 * cross-origin headers, and any unhandled exception is stored in context.Items under
 * "OnErrorException", where StatusCode500Handler reads it to build its JSON error.
 */
using RenviRio.Communication;
using RenviRio.Protocol;
using Nancy;
using Nancy.Conventions;
using Nancy.TinyIoc;
using Newtonsoft.Json;
using Nancy.ViewEngines;
using WindToolsWebService.Controllers;
using Common.Tools;
using WindToolsService.Common;
using WindToolsWebService.Models;
using Nancy.Validation.FluentValidation;
using Nancy.Responses.Negotiation;
using Nancy.Validation;
using Nancy.ErrorHandling;
using FluentValidation;

namespace WindToolsWebService
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// Holds the controller objects that are already built; registering these instances makes
        /// them singletons, so all requests share them.
        /// </summary>
        private IControllerContainer _controllerContainer;
        public Bootstrapper(IControllerContainer controllerContainer) : base()
        {
            this._controllerContainer = controllerContainer;
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            //Serializer
            container.Register<JsonSerializer, CustomJsonSerializer>();

            //Controllers injection
            container.Register(_controllerContainer.LogProvider);
            // Each instance is registered under its property's declared type, which is the type a
            // module must ask for to receive it.
            container.Register(_controllerContainer.PagesController);
            container.Register(_controllerContainer.DeviceController);
            container.Register(_controllerContainer.ParametersController);
            container.Register(_controllerContainer.ReprogrammingController);
            container.Register(_controllerContainer.FileOperationsController);
            container.Register(_controllerContainer.ConfigurationController);
            container.Register(_controllerContainer.TerminalAccessController);
            container.Register(_controllerContainer.LogListenerController);
            container.Register(_controllerContainer.DeviceOperationsController);
            container.Register(_controllerContainer.BulkOperationsController);

            //Modules validator handling
            container.Register<IFluentAdapterFactory, DefaultFluentAdapterFactory>();
        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            // The substring drops the first and last characters of CONFIG_IMAGES_PATH, so leading
            // and trailing separators are removed; the constant needs at least two characters or
            // Substring throws.
            base.ConfigureConventions(nancyConventions);
            //Adding server image file path to match the Wind Tools images on error pages.
            nancyConventions.StaticContentsConventions.AddDirectory(FilePaths.CONFIG_IMAGES_PATH.Substring(1, FilePaths.CONFIG_IMAGES_PATH.Length - 2));
        }

        protected override void RequestStartup(TinyIoCContainer container, Nancy.Bootstrapper.IPipelines pipelines, NancyContext context)
        {
            // Allows any origin, POST and GET, and the listed request headers on responses that
            // pass through the after-request pipeline.
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx => ctx.Response.WithHeader("Access-Control-Allow-Origin", "*")
                .WithHeader("Access-Control-Allow-Methods", "POST,GET")
                .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type, X-Requested-With, X-CSRF-TOKEN"));
            // Returning null builds no response here, so handling passes on to Nancy's error path,
            // where the status code handlers can read the stored exception.
            pipelines.OnError.AddItemToEndOfPipeline((ctx, ex) =>
            {
                ctx.Items.Add("OnErrorException", ex);
                return null;
            });
        }
    }
}
