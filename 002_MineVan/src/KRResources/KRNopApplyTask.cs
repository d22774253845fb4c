/*
 * Apply step for updates with nothing to patch: every resource entry of the update index is handed
 * on as a file to move, and success is reported at once.
 */
using System.Collections.Generic;
using MineVan.SkinRes;
using KRLogModule;
using KRSharedUtils;

namespace KRResources {
    public class KRNopApplyTask : KRApplyTask {
        public KRNopApplyTask(KRUpdateInfo updateInfo, string gameDirPath, string downloadResPath, KRIndexFile updateIndexFile, List<KRFileInfo> updateInfoFileList, ApplyProgressCallBack progressCallback, ApplyResultCallback resultCallback)
            : base(updateInfo, gameDirPath, downloadResPath, updateIndexFile, updateInfoFileList, progressCallback, resultCallback) {
        }

        public override void ApplyFiles() {
            // Either the index resources or the update file list being null yields an empty move
            // list instead of a failure.
            List<KRFileInfo> fileCacheSuccessInfos = _updateIndexFile.Resource == null ||
                                                     _updateInfoFileList == null
                ? new List<KRFileInfo>()
                : _updateIndexFile.Resource;
            _moveFileRecords = BuildMoveFileRecordsForResources(fileCacheSuccessInfos);
            _isFinished = true;
            OnApplyResultCallback(true, _moveFileRecords, null, 0, "");
        }

        /// <summary>
        /// No patching happens, so no extra disk space is required.
        /// </summary>
        public override long GetNeedDiskSize() {
            return 0;
        }
    }
}
