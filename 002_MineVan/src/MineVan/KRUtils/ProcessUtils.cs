/*
 * Process and file helpers. One opens a folder through the shell, two end running processes
 * started from a given executable path, and one checks that a file has a trusted signature whose
 * signing-certificate thumbprint is in an allowed list. The kill methods find candidates by a
 * process name taken from the path, then narrow them by main-module path. They differ in how they
 * treat unreadable processes and how they report failures. The signature check returns a
 * VerifyFileCertResult whose Valid and VerifyError fields describe the outcome.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using Microsoft.Security.Extensions;
using KRLogModule;
using KRSharedUtils;


namespace MineVan.KRUtils;

public class ProcessUtils
{
    static readonly KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<ProcessUtils>();

    /// <summary>
    /// Returns false for an empty or nonexistent folder. Otherwise it shell-executes the folder
    /// path with the open verb; if starting fails it logs and returns false.
    /// </summary>
    public static bool OpenFold(string strFoldPath)
    {
        try
        {

            if (string.IsNullOrEmpty(strFoldPath))
            {
                return false;
            }
            if (!Directory.Exists(strFoldPath))
            {
                return false;
            }
            new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = strFoldPath,
                    UseShellExecute = true,
                    Verb = "open"
                }
            }.Start();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("dirPath:" + strFoldPath + "," + ex.ToString());
            return false;
        }
    }


    /// <summary>
    /// Kills each running process whose main module path equals procPath, after requiring a fully
    /// qualified path to an existing file. Returns false when the input fails these checks or
    /// nothing matches, and true only when every Kill call returned without throwing; Kill does not
    /// wait for the process to exit.
    /// </summary>
    public static bool KillProcess(string procPath)
    {
        _logger.LogInformation("Try Kill Process: {killProcPath}", new object[] { procPath });

        try
        {
            if (string.IsNullOrWhiteSpace(procPath)) return false;
            if (!Path.IsPathFullyQualified(procPath)) return false;
            if (!File.Exists(procPath)) return false;

            // Candidates are found by file name without extension (C:\G\Game.exe gives Game), then
            // filtered so a same-named exe from another folder is not killed; the path comparison
            // is ordinal and case-sensitive.
            var matchedProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(procPath));
            matchedProcesses = matchedProcesses.Where((proc) =>
            {
                // Reading MainModule can throw for processes this one cannot inspect. Such
                // processes are skipped as non-matching.
                try
                {
                    return proc.MainModule?.FileName == procPath;
                }
                catch (Exception)
                {
                    _logger.LogError("unaccess MainModule");
                    return false;
                }
            }).ToArray();
            
            if (matchedProcesses.Length == 0)
            {
                return false;
            }
            _logger.LogInformation("match Kill Process num: {ProcNum}", new object[] { matchedProcesses.Length });

            var successKill = true;
            foreach (var procObj in matchedProcesses)
            {
                try
                {
                    procObj.Kill();
                }
                catch(Exception ex)
                {
                    _logger.LogError("kill process throw exception, procObj: {procObj}", new object[] { procObj }, null, ex);
                    successKill = false;
                }
            }
            return successKill;
        }
        catch (Exception ex)
        {
            _logger.LogError("kill process failed, procPath: {killProcPath})", new object[] { procPath }, null, ex);
            return false;
        }
    }

    /// <summary>
    /// Uses the same input checks and kill loop as KillProcess, but with a wider match and a
    /// different result. Returns false only for invalid input or no match. Otherwise it returns
    /// true even when kills fail or an exception escapes; errorCode and errorMessage then hold the
    /// HResult and message of the last failure, and stay 0 and empty when nothing failed.
    /// </summary>
    public static bool KillProcessEx(string procPath, out int errorCode, out string errorMessage)
    {
        _logger.LogInformation("Try Kill Process Ex: {killProcPath}", new object[] { procPath });

        errorCode = 0;
        errorMessage = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(procPath)) return false;
            if (!Path.IsPathFullyQualified(procPath)) return false;
            if (!File.Exists(procPath)) return false;

            var procName = Path.GetFileNameWithoutExtension(procPath);
            var matchedProcesses = Process.GetProcessesByName(procName);
            matchedProcesses = matchedProcesses.Where((proc) =>
            {
                // A readable main module path alone decides the match. Only when reading it throws
                // does the name check below decide, and that check accepts a process with the
                // searched name wherever its exe lies.
                try
                {
                    return proc.MainModule?.FileName == procPath;
                }
                catch (Exception)
                {
                    _logger.LogError("unaccess MainModule");
                }

                try
                {
                    return proc.ProcessName == procName;
                }
                catch (Exception)
                {
                    _logger.LogError("unaccess ProcessName");
                }

                return false;
            }).ToArray();

            if (matchedProcesses.Length == 0)
            {
                return false;
            }
            _logger.LogInformation("match Kill Process num: {ProcNum}", new object[] { matchedProcesses.Length });

            foreach (var procObj in matchedProcesses)
            {
                try
                {
                    procObj.Kill();
                }
                catch (Exception ex)
                {
                    _logger.LogError("kill process throw exception, procObj: {procObj}", new object[] { procObj }, null, ex);
                    errorCode = ex.HResult;
                    errorMessage = ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("kill process failed, procPath: {killProcPath})", new object[] { procPath }, null, ex);
            errorCode = ex.HResult;
            errorMessage = ex.Message;
        }

        return true;
    }

    /// <summary>
    /// Reason codes stored in VerifyFileCertResult.VerifyError; NoError remains only when every
    /// check passed and the thumbprint matched.
    /// </summary>
    public enum VerifyFileCertError
    {
        NoError          = 0, //没错误
        VerifyInvalid    = 1, //校验失败
        InputArgInvalid  = 2, //入参不合法
        FileNoExist      = 3, //文件不存在
        ApiError         = 4, //调用系统Api返回异常
    }

    /// <summary>
    /// Valid starts false and is set only by the thumbprint comparison, so every early return
    /// reports Valid false with a code other than NoError.
    /// </summary>
    public struct VerifyFileCertResult
    {
        public readonly string                FileName;
        public readonly List<string>          VerifyThumbsPrint;
        public          VerifyFileCertError   VerifyError;
        public          bool                  Valid;

        public VerifyFileCertResult(string filename, List<string> verifyThumbsPrint)
        {
            this.FileName          = filename;
            this.VerifyThumbsPrint = verifyThumbsPrint;
            this.VerifyError       = VerifyFileCertError.NoError;
            this.Valid             = false;
        }   
    } 

    /// <summary>
    /// The checks run in this order: non-blank name, file exists, signature read without exception,
    /// state SignedAndTrusted, signing certificate present, thumbprint in the union of both lists.
    /// The first check that fails sets VerifyError and returns.
    /// </summary>
    public static VerifyFileCertResult VerifyFileCertThumbsPrint(string filename, List<string> verifyThumbsPrint, List<string> defaultFingerPrints)
    {
        var verifyFileCertResult = new VerifyFileCertResult(filename, verifyThumbsPrint);

        if (string.IsNullOrWhiteSpace(filename))
        {
            verifyFileCertResult.VerifyError = VerifyFileCertError.InputArgInvalid;
            return verifyFileCertResult;
        }

        if (!File.Exists(filename))
        {
            verifyFileCertResult.VerifyError = VerifyFileCertError.FileNoExist;
            return verifyFileCertResult;
        }

        // 使用 SecurityEX 提供 NuGet 包的 API 获取文件的签名信息
        //  不能使用自带的API X509Certificate.CreateFromSignedFile，
        //      该API无法获取签名指纹信息，当前测试文件签名情况均无法取出签名信息。
        //      尝试了网上的所有接口:  GetCertificateFromSignedFile, CreateFromSignedFile
        //      需要取得签名信息进行比较才进行下载执行，防止执行攻击代码
        // 详细了解获取文件签名指纹信息的方法，请参考下列链接
        // https://github.com/dotnet/designs/blob/main/accepted/2020/signature-catalogs/signing-support.md#library-support
        Microsoft.Security.Extensions.FileSignatureInfo fileSignatureInfo;
        try
        {
            using var sourceStream = File.OpenRead(filename);

            // 现阶段我们的测试资源的情况是都有证书信息，所以我们需要 FileSignatureInfo 时认为不存在信任签名不合法，直接退出即可
            // 如果考虑无任何证书信息的资源，那么我们需要其他方式
            fileSignatureInfo = FileSignatureInfo.GetFromFileStream(sourceStream);
        }
        catch (Exception ex)
        {
            //无法获取文件信息是校验失败的原因
            _logger.LogWarning("Verify File Cert throw api ex:", null, null, ex);
            verifyFileCertResult.VerifyError = VerifyFileCertError.ApiError;
            return verifyFileCertResult;
        }

        if(fileSignatureInfo.State != SignatureState.SignedAndTrusted)
        {
            _logger.LogInformation("Verify File Cert State Wrong: {FileSigInfoState}", new object[] { fileSignatureInfo.State });
            verifyFileCertResult.VerifyError = VerifyFileCertError.VerifyInvalid;
            return verifyFileCertResult;
        }

        if (fileSignatureInfo.SigningCertificate == null)
        {
            _logger.LogWarning("Verify File Cert api return null SigningCertificate");
            verifyFileCertResult.VerifyError = VerifyFileCertError.ApiError;
            return verifyFileCertResult;
        }

        // 获取安全策略中的全部签名
        var allThumbsPrint = new HashSet<string>();
        // Either list may be null. When both are null the set is empty, so every file fails with
        // VerifyInvalid.
        if(defaultFingerPrints != null)
        {
            foreach (var thumbPrint in defaultFingerPrints)
            {
                allThumbsPrint.Add(thumbPrint.ToLower());
            }
        }
            
        if (verifyThumbsPrint != null)
        {
            foreach (var thumbPrint in verifyThumbsPrint)
            {
                allThumbsPrint.Add(thumbPrint.ToLower());
            }
        }

        // 校验指纹
        var filesigInfoCertThumbPrint = fileSignatureInfo.SigningCertificate.Thumbprint.ToLower();
        // Lowercasing both sides makes the match case-insensitive: a certificate thumbprint AB12
        // matches a list entry ab12 or Ab12.
        verifyFileCertResult.Valid = allThumbsPrint.Contains(filesigInfoCertThumbPrint);
        if(!verifyFileCertResult.Valid)
        {
            verifyFileCertResult.VerifyError = VerifyFileCertError.VerifyInvalid;
        }

        _logger.LogInformation("Verify result: {ThumbprintVerify}, VerifyError: {VerifyError}, Certificate.Thumbprint: {Thumbprint}, all thumbprints: {ThumbprintList}",
                new object[]
                {
                    verifyFileCertResult.Valid,
                    verifyFileCertResult.VerifyError,
                    filesigInfoCertThumbPrint,
                    allThumbsPrint
                });
        return verifyFileCertResult;
    }
}
