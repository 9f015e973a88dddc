/*
 * Registers a POST endpoint that reads a sale from the JSON body, requires a positive document
 * number and at least one line, marks the first line for electronic delivery and passes it to the
 * global goods service with freshly loaded settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MobileDeviceManager.Models;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        private void MapGlobalGoodsPushSale(WebApplication app)
        {
            app.MapPost("/api/global-goods/push-sale", async (HttpContext context) =>
            {
                try
                {
                    var reader = new StreamReader(context.Request.Body);
                    var raw = await reader.ReadToEndAsync();
                    // An empty or whitespace body becomes an empty object, so it is rejected by
                    // the check below instead of throwing.
                    var json = JObject.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                    // Accepts snake_case or camelCase keys; a missing number becomes 0 and is
                    // rejected.
                    var documentNumber = json.Value<int?>("document_number") ?? json.Value<int?>("documentNumber") ?? 0;
                    var lines = (json["lines"] ?? json["Lines"])?.ToObject<List<CreateOperationLineDto>>() ?? new List<CreateOperationLineDto>();
                    if (documentNumber <= 0 || lines.Count == 0)
                        return Results.BadRequest(new { error = "document_number и lines са задължителни." });
                    // Only the first line is forced to true; later lines keep what the caller
                    // sent.
                    if (lines[0].ElectronicDelivery != true) lines[0].ElectronicDelivery = true;
                    var settings = AppSettings.Load();
                    await _globalGoods.EnqueueOrPushSaleAsync(settings, _telbebexDb, documentNumber, lines);
                    return Results.Json(new { ok = true, documentNumber });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[GlobalGoods] push-sale: " + ex.Message);
                    // Malformed JSON and service failures also end here as a 400 carrying the
                    // exception message.
                    return Results.BadRequest(new { error = ex.Message });
                }
            });
        }
    }
}
