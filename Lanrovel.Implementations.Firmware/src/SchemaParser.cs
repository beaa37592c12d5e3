namespace Lanrovel.Implementations.Firmware
{
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Schema;

	using Engineering;

	/// <summary>
	/// Class SchemaParser
	/// This Class is used in order to parse an XSD schema file and get back the information this schema contains.
	/// A dictionary<string, XmlNodeType> datatype is created on the parseSchemaString method implementation.
	/// this class is used in order to define, bases on the xsd definfition, the XML Nodetype of a specific element.
	/// Therefore, a create XML function can define the correct node type and nothing is harcoded on no depends on the xsd definition.
	/// </summary>
	internal class SchemaParser
	{
		/// <summary>
		/// The tracer is static and reset by every Parse call, so all instances share the last one.
		/// </summary>
		private static ITracing _tracing;

		/// <summary>
		/// This method parser the custumer schema and returns a dictionary, which names the element and the correct xml node type
		/// </summary>
		/// <param name="customerSchema">
		/// The Custumer Schema
		/// </param>
		/// <returns>
		/// the dictionary with the information, which element has which xmlnodetype
		/// </returns>
		public Dictionary<string, XmlNodeType> Parse(XmlSchema customerSchema)
		{
			// The tracer is fetched on each call before any element is traced.
			_tracing = SystemManager.GetTracing(this);

			Dictionary<string, XmlNodeType> schemaComplexTypes = new Dictionary<string, XmlNodeType>();

			// foreach element in the schema
			foreach (XmlSchemaElement element in customerSchema.Elements.Values)
			{
				// Case 1: SimpleType or Attribute
				if (element.ElementSchemaType is XmlSchemaSimpleType simpleTypeElement)
				{
					// Add throws if two global elements share a name.
					schemaComplexTypes.Add(element.Name, SchemaTypeToNodeType(simpleTypeElement.TypeCode));

					_tracing.Debug("Element: {0}; XmlSchemaSimpleType Datatype: {1}", element.Name, simpleTypeElement.TypeCode);
				}

				// Case 2: complex Type
				if (element.ElementSchemaType is XmlSchemaComplexType complextTypeElement)
				{
					schemaComplexTypes.Add(element.Name, SchemaTypeToNodeType(complextTypeElement.TypeCode));

					_tracing.Debug("Element: {0}; XmlSchemaComplexType Datatype: {1}", element.Name, complextTypeElement.TypeCode);
				}
			}

			// Return the dictionary, which can be used by the xml-writer
			return schemaComplexTypes;
		}

		/// <summary>
		/// This method converts the xsd type to the xmlnode type.
		/// If the schema type -> typecode is, e. g., xsd:string, this element is a CData Element (The value section in any Code Description). CData means, that char, : and = 
		///	can be contained in the element. This CData allows an easier handling with the string processing of the Lanrovel.Engineering.Firmware IO.
		/// </summary>
		/// <param name="datatype">
		/// The datatype.
		/// </param>
		/// <returns>
		/// The <see cref="XmlNodeType"/>.
		/// </returns>
		private static XmlNodeType SchemaTypeToNodeType(XmlTypeCode datatype)
		{
			// Only xsd:string maps to CDATA so characters such as ':' and '=' survive in values;
			// every other type is written as text.
			return datatype == XmlTypeCode.String ? XmlNodeType.CDATA : XmlNodeType.Text;
		}
	}
}
