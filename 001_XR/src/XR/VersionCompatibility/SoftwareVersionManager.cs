/*
 * Keeps this app's version and a list of server software entries fetched through the web client,
 * and builds warning text when two versions differ. A caller starts BeginRefresh with a callback.
 * The fetch runs asynchronously, replaces the stored list, records any error and then invokes the
 * callback. After that, TVPData and XRServerData look entries up by their XML names. IsProcessing
 * blocks overlapping refreshes, and each refresh clears both HasShown flags at its start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace XR.VersionCompatibility
{
    public class SoftwareVersionManager
    {
        /// <summary>
        /// The single shared instance; the private constructor means no other instance can be
        /// created from outside the class.
        /// </summary>
        public static readonly SoftwareVersionManager Instance = new();

        public bool HasShownTVPMessage = false;

        public bool HasShownXRServerMessage = false;

        /// <summary>
        /// Overwritten on each fetch, either from the web client's returned error or from an
        /// exception message.
        /// </summary>
        public string Error { get; private set; }

        public bool IsProcessing { get; private set; }

        private readonly string _applicationVersionString;

        private readonly List<ServerSoftwareDataElement> _serverSoftwareDataElements = new();

        private Action RefreshCompleteCallback;

        /// <summary>
        /// Parsed again on every read. It is null when Application.version is null or empty,
        /// because Create catches the constructor's exception.
        /// </summary>
        public VersionNumberData ThisAppVersionNumber => VersionNumberData.Create(_applicationVersionString);

        public ServerSoftwareDataElement TVPData => GetSoftwareDataByType(SoftwareType.TVP);

        public ServerSoftwareDataElement XRServerData => GetSoftwareDataByType(SoftwareType.XRServer);

        private SoftwareVersionManager()
        {
            _applicationVersionString = Application.version;
        }

        public void BeginRefresh(Action refreshCompleteCallback)
        {
            // A call made while a fetch is running is dropped, and its callback is never invoked.
            if (IsProcessing)
            {
                return;
            }

            RefreshCompleteCallback = refreshCompleteCallback;
            HasShownTVPMessage = false;
            HasShownXRServerMessage = false;
            IsProcessing = true;
            // Not awaited, so BeginRefresh returns to its caller as soon as the fetch reaches its
            // first pending await.
            RequestServerSoftwareAsync();
        }



        private async void RequestServerSoftwareAsync()
        {
            try
            {
                // Because the list is cleared first, lookups made while the fetch is running
                // return null.
                _serverSoftwareDataElements.Clear();

                ServerSoftwareDataList list;
                (list, Error) = await WebClientManager.Instance.GetServerSoftwareDataListAsync();

                // A null result or a result with a null List leaves the collection empty without
                // setting an error of its own.
                if (list != null && list.List != null)
                {
                    _serverSoftwareDataElements.AddRange(list.List);
                }
            }
            catch (Exception ex)
            {
                _serverSoftwareDataElements.Clear();
                Error = ex.Message;
                Debug.LogWarning("Failed to obtain Server Software listing from current TVP: " + ex.Message);
            }
            finally
            {
                // Reset before the callback runs, so the callback can start another refresh.
                IsProcessing = false;
                if (!string.IsNullOrEmpty(Error))
                {
                    Debug.LogError($"RequestServerSoftware Error = {Error}");
                }
            }

            // Runs after both success and failure, so the callback has to check Error or the
            // lookups itself.
            RefreshCompleteCallback?.Invoke();
        }

        public string GetSoftwareXMLNameFromSoftwareType(SoftwareType type)
        {
            return type switch
            {
                SoftwareType.TVP => "WebApplication",
                SoftwareType.XRServer => "XRServer",
                _ => null,
            };
        }

        /// <summary>
        /// Types other than TVP and XRServer map to a null name, and the lookup is done with that
        /// null name.
        /// </summary>
        public ServerSoftwareDataElement GetSoftwareDataByType(SoftwareType type) => GetSoftwareDataByName(GetSoftwareXMLNameFromSoftwareType(type));

        /// <summary>
        /// A linear scan that returns the first element whose Name equals the argument, or null
        /// when none does.
        /// </summary>
        public ServerSoftwareDataElement GetSoftwareDataByName(string name)
        {
            if (_serverSoftwareDataElements == null)
            {
                return null;
            }

            foreach (var element in _serverSoftwareDataElements)
            {
                if (element.Name == name)
                {
                    return element;
                }
            }

            return null;
        }

        public string GetCompatibilityWarningText(SoftwareType software, DetailLevel detailLevel, VersionNumberData thisApp, VersionNumberData comparisonSoftware)
        {
            string otherAppFriendlyName = "the software";
            string softwareFriendlyName = "Software";
            // A null comparisonSoftware is shown as "Unknown"; thisApp is dereferenced and must
            // not be null. Both are formatted at detailLevel, so any suffix is dropped: at Release
            // level, 5.2.7-beta shows as "5.2".
            string comparisonSoftwareDisplayString = comparisonSoftware == null ? "Unknown" : comparisonSoftware.GetDisplayString(detailLevel);

            // Any other type keeps the generic "the software" wording.
            switch (software)
            {
                case SoftwareType.TVP:
                    otherAppFriendlyName = "the connected TVP";
                    softwareFriendlyName = "TVP";
                    break;
                case SoftwareType.XRServer:
                    otherAppFriendlyName = "the Collaboration Software";
                    softwareFriendlyName = "Collaboration Software";
                    break;
            }

            return $"This app and {otherAppFriendlyName} are of different version numbers.\nThis may result in compatibility problems.\nApp version: {thisApp.GetDisplayString(detailLevel)}\n{softwareFriendlyName} version: {comparisonSoftwareDisplayString}";
        }
    }
}
