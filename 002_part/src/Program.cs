using System;
using System.IO;
using CommandLine;
using EvoUpdater;
using Serilog;

static class Program
{
    static int Main(string[] args)
    {
        EmbeddedAssemblyResolver.RegisterAssemblyResolve();
        return Parser.Default.ParseArguments<UpdaterOptions>(args).MapResult(Run, errors => 1);
    }

    static int Run(UpdaterOptions options)
    {
        EvoProductType product;
        if (!Enum.TryParse(options.Product, true, out product) || !Enum.IsDefined(typeof(EvoProductType), product))
        {
            Console.Error.WriteLine($"Unknown product '{options.Product}' (EvoAgent, EvoLdap)");
            return 1;
        }
        options.SetProduct(product);

        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvoUpdater", "EvoUpdater.log");
        Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.File(logPath).CreateLogger();
        try
        {
            UpdateService.Reporter = options.Silent ? null : new NotificationContext();
            UpdateService.UpdateProduct(options.GetProduct());
            return 0;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
