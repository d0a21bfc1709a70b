/*
 * One name and value row of displayed metadata. SetData fills both texts and SetRowColourState
 * picks the background colour, so callers can stripe rows by alternating even and odd.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace XR.MetaData
{
	public class ItemPanelViewModel : MonoBehaviour
	{
        [SerializeField] private TMP_Text _nameText = null;
        [SerializeField] private TMP_Text _valueText = null;
        [SerializeField] private Graphic _rowColorImage = null;
        [SerializeField] private Color _rowColorEven = Color.clear;
        [SerializeField] private Color _rowColorOdd = Color.grey;
        
        public void SetData(string name, string value)
        {
            _nameText.text = name;
            _valueText.text = value;
        }

        public void SetRowColourState(bool isEvenColouredRow)
        {
            _rowColorImage.color = isEvenColouredRow ? _rowColorEven : _rowColorOdd;
        }


    }
}
