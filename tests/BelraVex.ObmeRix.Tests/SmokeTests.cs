using BelraVex.ObmeRix;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void Converts()
    {
        Assert.Equal(PreprocessorEnum.Clang, EnumConverter.ToPreprocessorEnum(PreprocessorOptions.Clang));
    }
}
