/*
 * Names three deployment stages with fixed integer values zero to two.
 */
namespace QuariTia.Core;

public enum DevelopmentStage
{
    Development = 0,
    Staging = 1,
    Production = 2,
}
