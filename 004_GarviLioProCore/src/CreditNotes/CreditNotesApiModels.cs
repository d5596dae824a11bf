using System.Text.Json.Serialization;

namespace GarviLio.Pro.Core.CreditNotes;
