/*
 * Loads attribute definitions from two fixed XML files in the plugin bundle's resource folder and
 * rebuilds each serialized entry as an AutoCAD AttributeDefinition. Both public methods follow the
 * same steps. Each deserializes a list through XMLSerializationTool and calls ReconstructAttribute
 * on every item.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.IO;

namespace Acad_Tool
{
    public class Acad_Attribute
    {
        static FileInfo cp4_att_data = new FileInfo("C:\\ProgramData\\Autodesk\\ApplicationPlugins\\TELVOTRO_Acad_Tool.bundle\\Contents\\Resources\\Attributes\\cp4_attributes.xml");
        static FileInfo cp2_att_data = new FileInfo("C:\\ProgramData\\Autodesk\\ApplicationPlugins\\TELVOTRO_Acad_Tool.bundle\\Contents\\Resources\\Attributes\\cp2_attributes.xml");

        /// <summary>
        /// Builds a new list on each call, with one AttributeDefinition per serialized entry, in
        /// the order the cp4 file lists them.
        /// </summary>
        public static List<AttributeDefinition> GetCP4Attributes()
        {
            List<AttributeDefinition> listAttribute = new List<AttributeDefinition>();
            List<Serializable_Attribute_Definition> attDefList = XMLSerializationTool.DeserializeXMLFileToObject<List<Serializable_Attribute_Definition>>(cp4_att_data);

            foreach (Serializable_Attribute_Definition attDef in attDefList)
            {
                listAttribute.Add(attDef.ReconstructAttribute());
            }

            return listAttribute;
        }


        /// <summary>
        /// Same steps as GetCP4Attributes, but reads the cp2 file instead.
        /// </summary>
        public static List<AttributeDefinition> GetCP2Attributes()
        {
            List<AttributeDefinition> listAttribute = new List<AttributeDefinition>();
            List<Serializable_Attribute_Definition> attDefList = XMLSerializationTool.DeserializeXMLFileToObject<List<Serializable_Attribute_Definition>>(cp2_att_data);

            foreach (Serializable_Attribute_Definition attDef in attDefList)
            {
                listAttribute.Add(attDef.ReconstructAttribute());
            }

            return listAttribute;
        }
    }
}
