/*
 * Pairs a chosen device role with whether that device handles printing.
 */
namespace BravoTro.Core;

public sealed record DeviceSelection(DeviceRole Role, bool HandlesPrinting);
