/*
 * Making-charge type and tax base, both with explicit numbers from zero.
 */
namespace BeldeRia.Core.Entities;

public enum MakingType { PerGram = 0, Fixed = 1, Percent = 2 }

public enum TaxBase { MakingOnly = 0, MakingAndStamp = 1, Total = 2, None = 3 }
