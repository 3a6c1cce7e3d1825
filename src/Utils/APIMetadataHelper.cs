/*
 * Builds API documentation by reflection. GetAPIMethodsDescription turns each method marked
 * IKSAPIMethodAttribute into an APIMethodViewModel with its path, HTTP verb, return type and
 * parameter lists. GetAPIBastionDataObjectDescription finds a type in this assembly by name and
 * renders its fields marked IKSBastionObjectFieldAttribute as lines of HTML. InjectApiObjectLinks
 * turns names of types marked IKSBastionObjectAttribute into links to /api/ObjectDescription,
 * which is how one object's page links to the objects it refers to.
 */
using TelnoLio.IKS.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace TelnoLio.IKS.Utils
{
    /// <summary>
    /// Класс вспомогательных методов для API
    /// </summary>
    public static class APIMetadataHelper
    {
        /// <summary>
        /// Метод получения описаний API методов
        /// </summary>
        /// <param name="apiType">Тип API</param>
        /// <returns>Модель описания API методов</returns>
        public static Task<IEnumerable<APIMethodViewModel>> GetAPIMethodsDescription(Type apiType)
        {
            // The reflection work runs on a thread-pool task, and the caller awaits the finished
            // list.
            return Task.Run<IEnumerable<APIMethodViewModel>>(() =>
            {
                var result = new List<APIMethodViewModel>();
                // GetRuntimeMethods also returns inherited and non-public methods; only those
                // carrying the marker attribute are listed.
                var methods = apiType.GetRuntimeMethods();
                foreach(var method in methods)
                {
                    if(method.GetCustomAttributes<IKSAPIMethodAttribute>().Count() == 1)
                    {
                        // The path is "/api/" plus the method name. The verb comes from the
                        // attribute type name: HttpGetAttribute becomes HTTPGETATTRIBUTE, then
                        // HTTPGET, then GET. It is null when no HTTP method attribute is present.
                        var methodDescr = new APIMethodViewModel
                        {
                            Path = "/api/" + method.Name,
                            HttpMethod = method.GetCustomAttribute<HttpMethodAttribute>()?.GetType()?.Name.ToUpper().Replace("ATTRIBUTE", "").Replace("HTTP", ""),
                        };
                        // Task<IEnumerable<Org>> gives "Org[]", Task<Org> gives "Org",
                        // IEnumerable<Org> gives "Org[]", and a plain Task or any other type gives
                        // its own name. The += appends to a null string, which yields just the new
                        // text.
                        switch (method.ReturnType.Name)
                        {
                            case "Task`1":
                                // Only IEnumerable`1 is unwrapped here; Task<List<Org>> gives
                                // "List`1".
                                var genericType = method.ReturnType.GetGenericArguments()[0].Name;
                                if (genericType == "IEnumerable`1")
                                {
                                    methodDescr.ReturnValue += method.ReturnType.GetGenericArguments()[0].GetGenericArguments()[0].Name + "[]";
                                }
                                else
                                {
                                    methodDescr.ReturnValue += method.ReturnType.GetGenericArguments()[0].Name;
                                }
                                break;
                            case "IEnumerable`1":
                                methodDescr.ReturnValue += method.ReturnType.GetGenericArguments()[0].Name + "[]";
                                break;
                            default:
                                methodDescr.ReturnValue = method.ReturnType.Name;
                                break;
                        }
                        foreach (var param in method.GetParameters())
                        {
                            // Query parameters are joined by commas, each with a leading space.
                            // For int? id and string name this gives " Int32? id, String name".
                            if (param.GetCustomAttributes<FromQueryAttribute>().Count() == 1)
                            {
                                if (!string.IsNullOrEmpty(methodDescr.RequestParameters))
                                {
                                    methodDescr.RequestParameters += ",";
                                }
                                // The Nullable`1 check is a name match, and it shows the
                                // underlying type with a question mark.
                                if (param.ParameterType.Name.Contains("Nullable`1"))
                                {
                                    methodDescr.RequestParameters += " " + param.ParameterType.GenericTypeArguments[0].Name + "? " + param.Name;
                                }
                                else
                                {
                                    methodDescr.RequestParameters += " " + param.ParameterType.Name + " " + param.Name;
                                }
                            }
                        }
                        // Body parameters are collected in a second pass, each with surrounding
                        // spaces, for example " Org org ".
                        foreach (var param in method.GetParameters())
                        {
                            if (param.GetCustomAttributes<FromBodyAttribute>().Count() == 1)
                            {
                                if (!string.IsNullOrEmpty(methodDescr.BodyParameters))
                                {
                                    methodDescr.BodyParameters += ",";
                                }
                                methodDescr.BodyParameters += " " + param.ParameterType.Name + " " + param.Name + " ";
                            }
                        }
                        result.Add(methodDescr);
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Takes the first type in the executing assembly whose simple name matches exactly. The
        /// namespace is ignored, and the comparison is case-sensitive.
        /// </summary>
        public static IEnumerable<string> GetAPIBastionDataObjectDescription(string type)
        {
            Type objectType = null;
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var t in types)
            {
                if (t.Name == type)
                {
                    objectType = t;
                    break;
                }
            }

            var result = new List<string>();
            // pre-wrap keeps the four-space indentation of the field lines. An unknown type name
            // yields only the opening and closing div.
            result.Add("<div style=\"white-space: pre-wrap\">");
            if (objectType == null)
            {
                result.Add("</div>");
                return result;
            }
            // The parentheses stay empty when the type has no IKSBastionObjectAttribute.
            result.Add("<b>" + objectType.Name + "</b> (" + objectType.GetCustomAttribute<IKSBastionObjectAttribute>()?.Description + ")");
            result.Add("{");
            // Only public properties marked IKSBastionObjectFieldAttribute are listed.
            foreach (var p in objectType.GetProperties())
            {
                if (p.GetCustomAttributes<IKSBastionObjectFieldAttribute>().Any())
                {
                    // Nullable and IEnumerable fields show their element type as plain text
                    // without a link; only other types pass through InjectApiObjectLinks.
                    if (p.PropertyType.Name.Contains("Nullable`1"))
                    {
                        result.Add("    " + p.PropertyType.GenericTypeArguments[0].Name + "? " + p.Name);
                    }
                    else if (p.PropertyType.Name.Contains("IEnumerable`1"))
                    {
                        result.Add("    " + p.PropertyType.GenericTypeArguments[0].Name + "[] " + p.Name);
                    }
                    else
                    {
                        result.Add("    " + p.PropertyType.Name.InjectApiObjectLinks(false) + " " + p.Name);
                    }
                }
            }
            result.Add("}");
            result.Add("</div>");
            return result;
        }

        /// <summary>
        /// Метод вставки ссылки на объект API Bastion
        /// </summary>
        /// <param name="s">Входная строка</param>
        /// <param name="onlyWithSpaceAfter">Определяет что ссылка должна быть установлена только, если после имени объекта стоит пробел</param>
        /// <returns>Форматированная строка</returns>
        public static string InjectApiObjectLinks(this string s, bool onlyWithSpaceAfter)
        {
            // A null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(s))
                return s;

            // Angle brackets are escaped before the anchors are inserted, so the inserted tags
            // themselves are not escaped.
            string result = s.Replace("<", "&lt").Replace(">", "&gt");
            // Longest names come first, so a name like CardType is linked before Card, which it
            // contains.
            var bastObjects = System.Reflection.Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetCustomAttributes<IKSBastionObjectAttribute>().Any()).OrderByDescending(t => t.Name.Length);
            foreach (Type bastObject in bastObjects)
            {
                // With onlyWithSpaceAfter, a name is linked only when a space follows it.
                // Otherwise every occurrence of the name is replaced.
                string replaceResult = onlyWithSpaceAfter ?
                        result.Replace(bastObject.Name + " ", "<a href=/api/ObjectDescription?object=" + bastObject.Name + "><b>" + bastObject.Name + "</b></a> ") : result.Replace(bastObject.Name ?? "", "<a href=/api/ObjectDescription?object=" + bastObject.Name + "><b>" + bastObject.Name + "</b></a>");
                // The loop stops at the first type whose name occurs, so at most one object type
                // per string gets links.
                if (!string.Equals(result, replaceResult))
                {
                    result = replaceResult;
                    break;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Класс атрибута API метода Bastion
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class IKSAPIMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Класс атрибута поля объекта API Bastion
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class IKSBastionObjectFieldAttribute : Attribute
    {
    }
}
