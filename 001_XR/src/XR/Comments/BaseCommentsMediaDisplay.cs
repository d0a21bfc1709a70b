/*
 * Controls the shared media area of a comment view: a picture container, the audio and video
 * playback view models, and a text input field with a "no text" label. ViewComment decides which
 * of these are visible for a comment type and whether the text can be edited.
 * ActivateCommentImage, ShowAudioPlayback, ShowVideoPlayback and SetUpComment load the content
 * that is shown. ClearMediaDisplay hides and closes everything again, and ClearVideoFile removes
 * the loaded video file unless it belongs to a placed comment.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.External;
using XR.UI;


namespace XR.Comments
{
    public class BaseCommentsMediaDisplay : MonoBehaviour
    {
        [Header("Comment Display elements")]
        [SerializeField] private GameObject _commentImageContainer;
        [SerializeField] private Image _commentImage;
        [SerializeField] private AudioPlaybackViewModel _audioPlaybackVM;
        [SerializeField] private VideoPlaybackViewModel _videoPlaybackVM;

        [Header("Comment Text Input")]
        [SerializeField] private GameObject _commentTextInputContainer;
        [SerializeField] protected GameObject _noCommentTextLabel;
        [SerializeField] private BaseTSInputField _commentTextInputField;

        public string CommentInputFieldText => _commentTextInputField.text;
        public BaseTSInputField CommentTextInputField => _commentTextInputField;
        public GameObject CommentTextInputContainer => _commentTextInputContainer;

        /// <summary>
        /// Parses the video URL's file name, without extension, as a comment Guid. If that Guid is
        /// a key of the placed comments, the file is kept. Any other Guid, or a name that does not
        /// parse (such as clip.mp4), causes the file to be removed.
        /// </summary>
        public void ClearVideoFile()
        {
            if (_videoPlaybackVM.VideoPlayer != null && _videoPlaybackVM.VideoPlayer.url != null)
            {
                if (Guid.TryParse(Path.GetFileNameWithoutExtension(_videoPlaybackVM.VideoPlayer.url), out Guid commentID))
                {
                    if (!BaseCommentsManager.Instance.PlacedComments.ContainsKey(commentID))
                        _videoPlaybackVM.RemoveFile();
                }
                else
                {
                    _videoPlaybackVM.RemoveFile();
                }
            }
        }

        /// <summary>
        /// The sprite is cleared as well as hidden so that a later reactivation of the container
        /// cannot show the previous picture.
        /// </summary>
        public void ClearMediaDisplay()
        {
            _commentImageContainer.SetActive(false);
            _commentImage.sprite = null;
            _audioPlaybackVM.Close();
            _videoPlaybackVM.Close();
        }

        public void ActivateCommentImage(Sprite sprite)
        {
            _commentImage.sprite = sprite;
            _commentImageContainer.SetActive(true);
        }

        public void ShowAudioPlayback(AudioClip audioClip)
        {
            _audioPlaybackVM.Show(audioClip);
        }

        public void ShowVideoPlayback(string fileName)
        {
            _videoPlaybackVM.Show(fileName);
        }

        /// <summary>
        /// Only comments typed "ImageFile" are handled; other types leave the display unchanged.
        /// The downloaded texture becomes a sprite covering the whole texture, with a centred pivot
        /// and 100 pixels per unit.
        /// </summary>
        public void SetUpComment(SessionComment comment)
        {
            if (comment.Type == "ImageFile")
            {
                Texture2D commentTexture = BaseCommentsManager.Instance.DownloadToTexture(comment.Id);
                var sprite = Sprite.Create(commentTexture, new Rect(0.0f, 0.0f, commentTexture.width, commentTexture.height), new Vector2(0.5f, 0.5f), 100f);
                ActivateCommentImage(sprite);
            }
            
        }
        
        /// <summary>
        /// During review before creation, the text container is always shown and editable. When
        /// viewing, it is shown only if there is text, and it is read-only. Exactly one of video,
        /// audio or picture is activated to match the type, and Text activates none of them.
        /// Example: viewing an Audio comment with empty text hides the container, shows the no-text
        /// label and activates only the audio view model.
        /// </summary>
        public void ViewComment(CommentType commentType, string commentText, bool reviewingBeforeCreation)
        {
            var noComment = string.IsNullOrEmpty(commentText);

            if (reviewingBeforeCreation)
                _commentTextInputContainer.SetActive(true);
            else
                _commentTextInputContainer.SetActive(!noComment);

            _commentTextInputField.text = commentText;
            _commentTextInputField.interactable = reviewingBeforeCreation;
            // The label follows the text being empty even during creation, when the container
            // itself stays visible.
            _noCommentTextLabel.SetActive(noComment);
            
            _videoPlaybackVM.gameObject.SetActive(commentType == CommentType.Video);
            _audioPlaybackVM.gameObject.SetActive(commentType == CommentType.Audio);
            _commentImageContainer.SetActive(commentType == CommentType.Picture);
        }

        public void SetCommentTextInputFieldInteractable(bool isInteractive)
        {
            _commentTextInputField.interactable = isInteractive;
        }
    }
}
