/*
 * Reaches a host application's data-access object at runtime through reflection, without a
 * compile-time reference, to list trading parties and items, look up an existing purchase invoice
 * number and save a new item. Each data method finds the host type by scanning the loaded
 * assemblies, reads its static Instance property, picks a method by name, invokes it, awaits the
 * returned Task and reads its Result through reflection. Exceptions raised inside are logged and
 * replaced by neutral values: empty sequences, false or 0. SaveItemAsync depends on GetItemsAsync,
 * calling it before saving and again after a host error about an existing item. The host type is
 * resolved anew on every call, and the logger is the only stored state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using NLog;
using Business.Data;

namespace AIPurchaseEntry.Reconciliation
{
    public static class HostCatalogBridge
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Verifies if Free Quantity / Bonus entry is enabled in InventoryPlus global settings
        /// </summary>
        public static bool IsFreeQtyEnabled()
        {
            // The null-conditional chain returns false when the global instance or its settings
            // object is null.
            return Business.Data.Common.GlobalProperty.Instance?.DefaultSettings?.enable_free_qty ?? false;
        }

        /// <summary>
        /// Safely resolves the host InventoryPlus DALManager type to prevent NativeImageLoadingException when referencing directly
        /// </summary>
        private static Type ResolveDALType()
        {
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The names are tried in this order within each assembly, but the first
                    // assembly in load order that holds any of them wins, even if a later assembly
                    // holds a name earlier in this list.
                    Type t = asm.GetType("InventoryPlus.DALManager")
                          ?? asm.GetType("InventoryPlus.Service.DALManager")
                          ?? asm.GetType("InventoryPlus.Clients.Services.DALManager")
                          ?? asm.GetType("InventoryPlus.Service.RepositoryService");
                    if (t != null) return t;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "HostCatalogBridge: Error resolving DALManager type via reflection");
            }
            // Null means no assembly held a candidate name or the scan threw, and every caller
            // then skips straight to its fallback value.
            return null;
        }

        /// <summary>
        /// Safely fetches traders/suppliers from the host DALManager.
        /// </summary>
        public static async Task<IEnumerable<Heads>> GetTradersAsync()
        {
            try
            {
                Type dalType = ResolveDALType();
                if (dalType != null)
                {
                    // Public and non-public static properties are both searched; a missing
                    // property leaves instanceProp null, so dalInstance becomes null and the host
                    // is not called.
                    PropertyInfo instanceProp = dalType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    object dalInstance = instanceProp?.GetValue(null);
                    if (dalInstance != null)
                    {
                        // The method is matched by name only, so the first overload GetMethods
                        // yields is used, and it must take exactly one string argument or Invoke
                        // throws and the empty fallback is returned.
                        MethodInfo method = dalType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                            .FirstOrDefault(m => m.Name == "GetHeadsAsync" || m.Name == "GetTradersAsync");
                        if (method != null)
                        {
                            object taskObj = method.Invoke(dalInstance, new object[] { "SELECT * FROM Heads WHERE is_deleted = 0" });
                            // The return value must be a Task; any other type, or null, throws
                            // here and ends in the catch below.
                            await ((Task)taskObj).ConfigureAwait(false);
                            PropertyInfo prop = taskObj.GetType().GetProperty("Result");
                            // If the Task's result is not assignable to IEnumerable<Heads>, this
                            // returns null rather than an empty sequence.
                            return prop?.GetValue(taskObj) as IEnumerable<Heads>;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HostCatalogBridge.GetTradersAsync failed");
            }
            return Enumerable.Empty<Heads>();
        }

        /// <summary>
        /// Safely fetches inventory items/products from the host DALManager.
        /// </summary>
        public static async Task<IEnumerable<Items>> GetItemsAsync()
        {
            try
            {
                Type dalType = ResolveDALType();
                if (dalType != null)
                {
                    PropertyInfo instanceProp = dalType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    object dalInstance = instanceProp?.GetValue(null);
                    if (dalInstance != null)
                    {
                        MethodInfo method = dalType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                            .FirstOrDefault(m => m.Name == "GetItemsAsyc" || m.Name == "GetItemsAsync");
                        if (method != null)
                        {
                            object taskObj = method.Invoke(dalInstance, new object[] { "SELECT * FROM Items WHERE is_deleted = 0" });
                            await ((Task)taskObj).ConfigureAwait(false);
                            PropertyInfo prop = taskObj.GetType().GetProperty("Result");
                            // As with traders, a result of the wrong type gives null instead of an
                            // empty sequence.
                            return prop?.GetValue(taskObj) as IEnumerable<Items>;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HostCatalogBridge.GetItemsAsync failed");
            }
            return Enumerable.Empty<Items>();
        }

        /// <summary>
        /// Safely checks duplicate invoices/ref numbers by executing dynamic query on host DALManager.
        /// </summary>
        public static async Task<bool> CheckDuplicateInvoiceAsync(string invoiceNo, long headId = 0)
        {
            // Blank numbers and the literal "N/A" are reported as not duplicate without querying
            // the host.
            if (string.IsNullOrWhiteSpace(invoiceNo) || invoiceNo == "N/A") return false;
            try
            {
                Type dalType = ResolveDALType();
                if (dalType != null)
                {
                    PropertyInfo instanceProp = dalType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    object dalInstance = instanceProp?.GetValue(null);
                    if (dalInstance != null)
                    {
                        // Either an async or a sync method is accepted, and the code below handles
                        // both return shapes.
                        MethodInfo method = dalType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                            .FirstOrDefault(m => m.Name == "ExecuteScalarAsync" || m.Name == "ExecuteScalar");
                        if (method != null)
                        {
                            // Single quotes are doubled for the SQL string literal, so AB'12
                            // becomes AB''12.
                            string safeInv = invoiceNo.Replace("'", "''");
                            // A headId above 0 limits the match to that head; 0 or below searches
                            // every head. A hit in either ref_no or bill_no counts.
                            string sql = headId > 0
                                ? $"SELECT COUNT(1) FROM Purchase_header WHERE is_deleted = 0 AND (ref_no = '{safeInv}' OR bill_no = '{safeInv}') AND head_id = {headId}"
                                : $"SELECT COUNT(1) FROM Purchase_header WHERE is_deleted = 0 AND (ref_no = '{safeInv}' OR bill_no = '{safeInv}')";

                            object taskObj = method.Invoke(dalInstance, new object[] { sql });
                            // The synchronous ExecuteScalar returns the scalar itself.
                            object scalar = taskObj;
                            // Only a Task result is awaited and unwrapped; a sync scalar passes
                            // through as it is.
                            if (taskObj is Task task)
                            {
                                await task.ConfigureAwait(false);
                                scalar = taskObj.GetType().GetProperty("Result")?.GetValue(taskObj);
                            }
                            // A null scalar counts as 0; a value Convert cannot turn into an int
                            // throws and ends as false through the catch.
                            int count = Convert.ToInt32(scalar ?? 0);
                            return count > 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "HostCatalogBridge: Error checking duplicate invoice");
            }
            // An unreachable host or any error is reported as no duplicate.
            return false;
        }

        /// <summary>
        /// Safely inserts a new item using the host DALManager.SaveItemsAsync.
        /// Prevents duplicate creation by full reconciliation verification before calling SaveItemsAsync.
        /// </summary>
        public static async Task<long> SaveItemAsync(Items itm)
        {
            // A null item returns 0, the same value used for every failure.
            if (itm == null) return 0;

            // An exact duplicate already in the catalogue is reused instead of saved again
            try
            {
                var existingItems = await GetItemsAsync().ConfigureAwait(false);
                // Names match after trimming and ignoring case, so " Soap " matches "soap"; two
                // null names also match. Barcodes are compared only when the incoming barcode is
                // not blank.
                var existing = existingItems?.FirstOrDefault(i =>
                    string.Equals(i.name?.Trim(), itm.name?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(itm.barcode) && string.Equals(i.barcode?.Trim(), itm.barcode?.Trim(), StringComparison.OrdinalIgnoreCase)));

                // A match whose Id is 0 or less is ignored and the save goes ahead.
                if (existing != null && existing.Id > 0)
                {
                    _logger.Info("Product '{0}' already exists in catalog (Id: {1}). Reusing existing record.", itm.name, existing.Id);
                    return existing.Id;
                }
            }
            catch (Exception checkEx)
            {
                // A failed pre-check does not block the save.
                _logger.Warn(checkEx, "HostCatalogBridge: Could not pre-check existing items");
            }

            try
            {
                Type dalType = ResolveDALType();
                if (dalType != null)
                {
                    PropertyInfo instanceProp = dalType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    object dalInstance = instanceProp?.GetValue(null);
                    if (dalInstance != null)
                    {
                        // 1. Try standard host SaveItemsAsync
                        MethodInfo method = dalType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                            .FirstOrDefault(m => m.Name == "SaveItemsAsync");
                        if (method != null)
                        {
                            object[] parameters;
                            // A five-parameter method receives CancellationToken.None as its last
                            // argument; any other parameter count receives the first four
                            // arguments only.
                            if (method.GetParameters().Length == 5)
                            {
                                parameters = new object[] { false, string.Empty, itm, string.Empty, System.Threading.CancellationToken.None };
                            }
                            else
                            {
                                parameters = new object[] { false, string.Empty, itm, string.Empty };
                            }

                            object taskObj = method.Invoke(dalInstance, parameters);
                            await ((Task)taskObj).ConfigureAwait(false);
                            PropertyInfo prop = taskObj.GetType().GetProperty("Result");
                            // A null Result becomes 0.
                            long id = Convert.ToInt64(prop?.GetValue(taskObj) ?? 0);

                            // When the host returns no positive id but the passed item already has
                            // a positive Id, that Id is returned instead.
                            if (id <= 0 && itm.Id > 0)
                            {
                                id = itm.Id; // Fallback bound ID
                            }
                            return id;
                        }
                        else 
                        {
                            // 2. Fallback to legacy SaveItemAsync
                            MethodInfo altMethod = dalType.GetMethod("SaveItemAsync", new Type[] { typeof(Items) });
                            if (altMethod != null)
                            {
                                object taskObj = altMethod.Invoke(dalInstance, new object[] { itm });
                                await ((Task)taskObj).ConfigureAwait(false);
                                PropertyInfo prop = taskObj.GetType().GetProperty("Result");
                                return Convert.ToInt64(prop?.GetValue(taskObj) ?? 0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "HostCatalogBridge.SaveItemAsync encountered exception: " + ex.Message);

                // If the host says the item already exists, the catalogue item of that name is reused.
                if (ex.ToString().IndexOf("already exist", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        var existingItems = await GetItemsAsync().ConfigureAwait(false);
                        // This lookup matches on the trimmed name only, not on barcode as the
                        // pre-check does.
                        var existing = existingItems?.FirstOrDefault(i =>
                            string.Equals(i.name?.Trim(), itm.name?.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (existing != null && existing.Id > 0)
                        {
                            _logger.Info("Resolved existing product '{0}' ID {1} after duplicate detection.", itm.name, existing.Id);
                            return existing.Id;
                        }
                    }
                    catch { }
                }
            }
            // 0 means no id was obtained: no host type, instance or save method was found, or the
            // save failed without a matching existing item.
            return 0;
        }
    }
}
