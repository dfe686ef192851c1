/*
 * Serves the single-page app view at the root, plus small API routes for ping, version and log
 * level, all backed by the injected pages controller. Each request to "/" calls NewConnection
 * before it returns the "app" view, and each ping stores the current local time in LastPing. A
 * POST to log-level binds and validates a LogLevelModel and stores it on the controller only when
 * validation passes; otherwise it returns 400 with the errors.
 */
using System;
using Common.Tools;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public class PagesModule:NancyModule
    {
        IPagesController _pagesController;

        public PagesModule(IPagesController pagesController)
        {
            _pagesController = pagesController;

            Get("/", _ =>
            {
                _pagesController.NewConnection();

                return View["app"];
            });

            Get("api-v1/ping", parameters =>
            {
                // DateTime.Now is local time, not UTC, so any comparison against LastPing must
                // also use local time.
                _pagesController.LastPing =  DateTime.Now;
                return HttpStatusCode.OK;
            });

            Get("api-v1/version", parameters =>
            {
                return JsonConvert.SerializeObject(_pagesController.Version);
            });

            Get("api-v1/log-level",parameters =>
            {
                return JsonConvert.SerializeObject(_pagesController.LevelSwitch);
            });

            Post("api-v1/log-level", parameters =>
            {
                // BindAndValidate fills ModelValidationResult, and the check below reads that
                // property.
                var model = this.BindAndValidate<LogLevelModel>();

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest)
                        .WithModel(ModelValidationResult);
                }

                _pagesController.LevelSwitch = model;

                return HttpStatusCode.OK;
            });
        }
    }
}
