using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using AIPurchaseEntry.Models;
using InventoryPlus;
using InventoryPlusPlugIn;
using NLog;

namespace InventoryPlusHost
{
    /// <summary>
    /// Opens the host database, composes the plug-in from this folder, hands it the connection,
    /// listens for delivered invoices and opens the scanner.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToConsole());
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string connection = "Data Source=" + Path.Combine(folder, "inventoryplus.db") + ";Version=3";
            DALManager.Instance = new DALManager(connection);

            // Mono has no WPF: Assembly.GetTypes throws for assemblies that hold views, and MEF
            // cannot read members that name WPF types. So the catalog takes, from each assembly of
            // the folder, the exported types that load.
            var directory = new DirectoryCatalog(folder);
            var catalog = new AggregateCatalog(directory.LoadedFiles.Select(f => new TypeCatalog(LoadableTypes(Assembly.LoadFrom(f)))));
            using (var container = new CompositionContainer(catalog))
            {
                var plugin = container.GetExportedValue<IVisualPlugin>();
                Console.WriteLine($"Plug-in: {plugin.Name}, permission {plugin.Permission}, menus {string.Join(", ", plugin.Extention)}, icon {plugin.image?.Length ?? 0} bytes");

                plugin.Connection = connection;
                plugin.RaisePluginEvent += (sender, e) =>
                {
                    var invoice = (ExtractedInvoiceData)e.param;
                    Console.WriteLine($"Invoice received: {invoice.Header.SupplierName}, #{invoice.Header.InvoiceNo}, {invoice.Lines.Count} lines");
                };

                try
                {
                    plugin.Proc();
                }
                catch (Exception ex)
                {
                    // Proc logs its own failures; under Mono the WPF window cannot even be compiled.
                    Console.WriteLine("The scanner window could not open here: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return 0;
        }

        private static bool IsExported(Type type) => type.IsDefined(typeof(ExportAttribute), false);

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes().Where(IsExported);
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null && IsExported(t));
            }
        }
    }
}
