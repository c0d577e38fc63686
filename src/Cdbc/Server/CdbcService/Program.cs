/*
 * Hosts the service: it configures log4net, registers SoapCore and the service, then serves
 * ICdbcService at /CdbcService.svc with DataContractSerializer until shutdown.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;
using CdbcService;

// log4net: the "system" and "audit" loggers, as log4net.config says
XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddSoapCore();
// CdbcService's constructor needs this; without it dependency injection cannot build the service.
builder.Services.AddHttpContextAccessor();
// Scoped, so each request gets its own service instance.
builder.Services.AddScoped<ICdbcService, CdbcService.CdbcService>();

WebApplication app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<ICdbcService>("/CdbcService.svc", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
// Blocks here and serves requests until the host shuts down.
app.Run();
