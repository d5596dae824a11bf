/*
 * Enumerates the three choices a document flow can pick after printing: Close, Print or Preview.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using DorleRa.Shared.Forms;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace DorleRa.Documents;

public enum DocumentPostPrintAction
{
    Close,
    Print,
    Preview
}
