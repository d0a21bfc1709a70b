/*
 * Shows a metadata category header and defines the XML-serialisable graph a metadata request
 * returns: a Data root with a name attribute, Category elements, and Item elements whose name
 * attribute and text form a name/value pair.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using TMPro;
using UnityEngine.Serialization;

namespace XR.MetaData
{
	public class CategoryPanelViewModel : MonoBehaviour
	{
		[FormerlySerializedAs("nameText")]
		[SerializeField]
		private TMP_Text _nameText = default;
		private string _categoryName = string.Empty;
		public void SetCategoryName(string text)
		{
			_categoryName = text;
			_nameText.text = _categoryName;
		}

		public void EnableAllRowsHiddenMessage(bool allRowsHidden)
		{
			// Rebuilt from the stored name on each call, so repeated calls never stack the italic
			// suffix.
			_nameText.text = _categoryName + (allRowsHidden ? "<i> - All Data Hidden</i>" : string.Empty);
		}
	}

	/// <summary>
	/// This is the graph of data that is sent by the Metadata request. 
	/// </summary>
	[XmlRoot("Data")]
	public class ItemData
	{
		[XmlAttribute]
		public string name;
		[XmlElement("Category")]
		public List<ItemCategory> categories;

		public ItemData()
		{
		}

		public ItemData(ItemData original)
		{
			name = original.name;
			// Copies the list but not the categories in it, so both ItemData objects share the
			// same ItemCategory instances.
			categories = new List<ItemCategory>(original.categories);
		}
	}

	public class ItemCategory
	{
		[XmlAttribute]
		public string name;
		[XmlElement("Item")]
		public List<ItemDataPair> items;
	}

	public class ItemDataPair
	{
		[XmlAttribute]
		public string name;
		[XmlText]
		public string item;
	}
}
