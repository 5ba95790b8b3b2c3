/*
 * Lets this code reach the host add-in's Excel Application and the document manager by reflection
 * instead of direct references. GetExcelApplication tries the add-in's Globals first and otherwise
 * asks COM for a running Excel. TryEnsureEmbeddedText calls a DocumentManager method by name.
 * Every reflection or COM failure is swallowed and comes back as null or false, so callers must
 * read those as "not available" rather than as errors.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    internal static class ExcelAgentRuntimeBridge
    {
        /// <summary>
        /// Lookup order: the ThisAddIn property or the _ThisAddIn field on Globals in the
        /// "CysaFen" assembly, then its Application field or property. If none of these yields an
        /// Application, it falls back to whichever Excel instance is registered in the running
        /// object table, which may not be the host.
        /// </summary>
        public static Excel.Application GetExcelApplication()
        {
            // If walking the assemblies throws, the search ends and control passes to the COM
            // fallback below.
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly assembly in assemblies)
                {
                    if (assembly == null)
                    {
                        continue;
                    }

                    string assemblyName = string.Empty;
                    // An assembly whose name cannot be read keeps an empty name and is skipped by
                    // the check that follows.
                    try
                    {
                        assemblyName = assembly.GetName().Name ?? string.Empty;
                    }
                    catch
                    {
                    }

                    // Only the assembly named "CysaFen" is searched, so renaming that assembly
                    // sends every call straight to the running-object-table fallback.
                    if (!string.Equals(assemblyName, "CysaFen", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // throwOnError is false, so a missing Globals type gives null and the next
                    // assembly is tried.
                    Type globalsType = assembly.GetType("ExcelAddIn1.Globals", false);
                    if (globalsType == null)
                    {
                        continue;
                    }

                    object thisAddInObject = null;
                    try
                    {
                        // Static members are searched whether public or not.
                        PropertyInfo propertyInfo = globalsType.GetProperty("ThisAddIn", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        if (propertyInfo != null)
                        {
                            thisAddInObject = propertyInfo.GetValue(null, null);
                        }
                    }
                    catch
                    {
                    }

                    // The field is read only when the property is absent, threw, or returned null.
                    if (thisAddInObject == null)
                    {
                        try
                        {
                            FieldInfo fieldInfo = globalsType.GetField("_ThisAddIn", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                            if (fieldInfo != null)
                            {
                                thisAddInObject = fieldInfo.GetValue(null);
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (thisAddInObject != null)
                    {
                        try
                        {
                            // The field is tried before the property; the as-cast gives null for
                            // anything that is not an Excel Application, which moves on to the
                            // property.
                            FieldInfo field = thisAddInObject.GetType().GetField(
                                "Application",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (field != null)
                            {
                                Excel.Application fieldApplication = field.GetValue(thisAddInObject) as Excel.Application;
                                if (fieldApplication != null)
                                {
                                    return fieldApplication;
                                }
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            PropertyInfo property = thisAddInObject.GetType().GetProperty(
                                "Application",
                                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (property != null)
                            {
                                Excel.Application propertyApplication = property.GetValue(thisAddInObject, null) as Excel.Application;
                                if (propertyApplication != null)
                                {
                                    return propertyApplication;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Throws when no Excel instance is registered; that becomes a null return.
                return Marshal.GetActiveObject("Excel.Application") as Excel.Application;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when DocumentManager has a method by this name that returns the
        /// boolean true. Null arguments, a missing method, a non-boolean result, an ambiguous
        /// overload match, or an exception thrown inside the call all give false.
        /// </summary>
        public static bool TryEnsureEmbeddedText(DocumentManager documentManager, DocumentEntry document)
        {
            if (documentManager == null || document == null)
            {
                return false;
            }

            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo method = documentManager.GetType().GetMethod("TryEnsureEmbeddedText", flags);
                if (method == null)
                {
                    return false;
                }

                // Invoke wraps any exception thrown by the target in TargetInvocationException,
                // which the catch below turns into false.
                object result = method.Invoke(documentManager, new object[] { document });
                if (result is bool)
                {
                    return (bool)result;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
