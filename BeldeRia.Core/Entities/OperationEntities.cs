/*
 * Invoice type, invoice status and payment method, each numbered explicitly from zero.
 */
namespace BeldeRia.Core.Entities;

public enum InvoiceType { Sale = 0, Purchase = 1, Exchange = 2 }
public enum InvoiceStatus { Active = 0, Voided = 1 }

public enum PaymentMethod { Cash = 0, Card = 1, Transfer = 2, Tamara = 3, Tabby = 4 }
