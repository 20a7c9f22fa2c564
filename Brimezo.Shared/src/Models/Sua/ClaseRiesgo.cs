namespace Brimezo.Shared.Models.Sua;

public enum ClaseRiesgo
{
    I = 1,
    II = 2,
    III = 3,
    IV = 4,
    V = 5
}
