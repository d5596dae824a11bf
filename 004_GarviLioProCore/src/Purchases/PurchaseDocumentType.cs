/*
 * Lists the three kinds of purchase document: receipt, invoice and order.
 */
using System.ComponentModel.DataAnnotations;

namespace GarviLio.Pro.Core.Purchases;

public enum PurchaseDocumentType { Receipt, Invoice, Order }
