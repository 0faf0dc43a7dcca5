<%@ WebHandler Language="C#" Class="SharepointDownloadCustom.SharepointCustomDownload" %>
