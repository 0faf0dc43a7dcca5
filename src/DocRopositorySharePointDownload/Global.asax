<%@ Application Inherits="SharepointDownloadCustom.Global" %>
