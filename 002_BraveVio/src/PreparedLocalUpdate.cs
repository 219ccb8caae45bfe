using System;

namespace BraveVio;

/// <summary>휴대용 업데이트 파일을 검증하고 현재 PC 임시 폴더에 다운로드 완료 상태로 준비한 결과입니다.</summary>
public sealed record PreparedLocalUpdate(
    string PackagePath,
    string StageDirectory,
    LocalUpdateManifest Manifest,
    Version Version,
    long TotalBytes);
