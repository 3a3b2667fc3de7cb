using Xunit;
public class Smoke { [Fact] public void Json_roundtrip() { var p = Path.Combine(Path.GetTempPath(), "zf-smoke.json"); Galrodor.Core.Json.Save(p, new List<int>{1}); Galrodor.Core.Json.Save(p, new List<int>{1,2}); Assert.Equal(2, Galrodor.Core.Json.Load<List<int>>(p).Count); } }
