/*
 * Three enumerations with explicit numbers, so stored integers survive reordering;
 * RuleSourceFormat starts at 1, so its default 0 names no member.
 */
namespace RecordImporter.Enums
{
    public enum PropertyValueType
    {
        IntegerType = 0,
        StringType = 1,
        CollectionType = 2,
        DateTimeType = 3,
        Unknown = 4
    }

    public enum RuleSourceFormat
    {
        XML = 1,
        Excel = 2,
        API = 3,
        DB = 4
    }

    public enum XMLConverterSpecialCondition
    {
        None = 0,
        ForChromebooks = 1,
        ForMicrosoftGraphUsers = 2
    }
}
