/*
 * Adds an HTML helper for list views that reads the ShortName of a property's DisplayAttribute and
 * returns it as a plain string, so a table header can show a short caption.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;

namespace TelnoLio.IKS
{
    public static class HtmlExtensions
    {
        /// <summary>
        /// Reads attribute metadata without constructing the attribute, and returns an empty string
        /// when the lambda is not a plain member access or no DisplayAttribute is present.
        /// </summary>
        public static string DisplayShortNameFor<TModelItem, TResult>(
    this IHtmlHelper<IEnumerable<TModelItem>> htmlHelper,
    Expression<Func<TModelItem, TResult>> expression)
        {

            var member = expression.Body as MemberExpression;
            if (member != null)
            {
                var displayCustomAttributes = member.Member.GetCustomAttributesData();
                var displayAttribute = displayCustomAttributes.FirstOrDefault(cad => cad.AttributeType == typeof(DisplayAttribute));
                if (displayAttribute != null)
                {
                    var shortNameAttribute = displayAttribute.NamedArguments.Where(d => d.MemberName == "ShortName").FirstOrDefault();
                    // When DisplayAttribute has no ShortName argument, FirstOrDefault yields a
                    // default named argument whose value is null, so the result is an empty
                    // string.
                    return shortNameAttribute.TypedValue.Value?.ToString() ?? string.Empty;
                }
            }
            return string.Empty;

        }
    }
}
