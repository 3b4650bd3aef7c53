/*
 * Target profile and relation kind of a column's link.
 */
namespace Dradetor;

public class AuTableRef
{
    public P Profile;
    public ERelation Kind;
}
