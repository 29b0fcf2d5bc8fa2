/*
 * Extension methods read a DescriptionAttribute, or the ImageAttribute declared here, from an enum
 * member by reflection. When the member has no such attribute, they return the member's name.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace CysaTia
{
    /// <summary>
    /// Attaches an image string to an enum member, and GetImage reads it back.
    /// </summary>
    public class ImageAttribute : Attribute
    {
        public string Image;
        public ImageAttribute(String image)
        {
            Image = image;
        }
    }

    public static class AttributeHelper
    {
        public static string GetDescription(this Enum value)
        {
            Type type = value.GetType();
            // ToString gives the member name, so GetField finds the declaring field that carries
            // the attributes. GetImage resolves the field the same way.
            FieldInfo fi = type.GetField(value.ToString());
            DescriptionAttribute attribute = Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (attribute != null)
            {
                return attribute.Description;
            }
            return value.ToString();
        }
        public static string GetImage(this Enum value)
        {
            Type type = value.GetType();
            FieldInfo fi = type.GetField(value.ToString());
            ImageAttribute attribute = Attribute.GetCustomAttribute(fi, typeof(ImageAttribute)) as ImageAttribute;
            if (attribute != null)
            {
                return attribute.Image;
            }
            return value.ToString();
        }
    }
}
