/*
 * Creates layouts through the base behaviour and reports its errors in the interaction menu's
 * error display under the title "Create Layout".
 */
using System.Xml.Serialization;
using TMPro;
using Solrelia;
using UnityEngine;
using XR.ProductionLayout;
using XR.UI;
using XR.External;
using XR.General;
using XR.Utility;
using WebClientManager = XR.External.WebClientManager;

namespace XR.ModelSelect
{
    public class CreateLayoutBehaviour : BaseCreateLayoutBehaviour
    {
        protected override void ShowError(string errorText)
        {
            InteractionMenuManager.Instance.ErrorDisplayInterface.ShowError("Create Layout", errorText, true);
        }
    }
}
